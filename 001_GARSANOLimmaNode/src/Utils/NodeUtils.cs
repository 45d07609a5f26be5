/*
 * Looks up protein properties and their distribution maps in the entity service; each lookup
 * returns the first match or null.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.LimmaNode.Utils
{
    public static class NodeUtils
    {
        public static EntityPropertyData GetPropertyByDisplayName<T>(IEntityDataService service, string name) where T : class
        {
            var properties = service.GetEntity<T>().Values;
            return properties.FirstOrDefault(c => c.Property.PropertyDescription.DisplayName == name);
        }

        public static EntityPropertyData GetPropertyByPattern<T>(IEntityDataService service, string pattern) where T : class
        {
            var properties = service.GetEntity<T>().Values;
            // Regex.IsMatch matches anywhere in the display name, so "Normalised Area" finds any
            // name containing it, and regex symbols in the pattern keep their meaning.
            return properties.FirstOrDefault(c => Regex.IsMatch(c.Property.PropertyDescription.DisplayName, pattern));
        }

        public static DataDistributionMap<double> GetMapByProperty(IEntityDataService service, EntityPropertyData property)
        {
            // The as cast also yields null when the matching map is not a double map.
            return service.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.Id == property.SpecialValueTypeId) as DataDistributionMap<double>;
        }
    }
}
