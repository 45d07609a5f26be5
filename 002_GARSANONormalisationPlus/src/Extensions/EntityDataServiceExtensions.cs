/*
 * Links a property accessor to a data distribution map held in the report file. Adding a map
 * stamps the accessor with a fixed type name and the map's id, and registers the map with the
 * report file. Lookup finds the map again only when that type name matches.
 */
using System;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Extensions
{
    public static class EntityDataServiceExtensions
    {
        private const string DataDistributionTypeName = "DataDistribution";

        public static DataDistributionMap<T> GetDataDistributionMap<T>(this IEntityDataService service, PropertyAccessor accessor)
            where T : struct, IComparable
        {
            // Accessors not stamped this way, or maps of another element type, give null.
            if (accessor.SpecialValueTypeName == DataDistributionTypeName)
            {
                return service.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.Id == accessor.SpecialValueTypeId) as DataDistributionMap<T>;
            }
            return null;
        }

        public static void AddDataDistributationMap<T>(this IEntityDataService service, PropertyAccessor accessor, DataDistributionMap<T> map)
            where T : struct, IComparable
        {
            accessor.SpecialValueTypeName = DataDistributionTypeName;
            accessor.SpecialValueTypeId = map.Id;
            service.ReportFile.AddDataDistributionMaps(new DataDistributionMap[] { map });
        }
    }
}
