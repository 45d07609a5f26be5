using System.Linq;
using GARSANO.NormalisationPlus.Extensions;
using GARSANO.NormalisationPlus.Model;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.NormalisationPlus
{
    public partial class NormalisationPlusNode
    {
        /// <summary>
        /// Finds the entity's abundance column: the distribution property with the given id, or else
        /// the first whose data purpose is one of the given ones.
        /// </summary>
        /// <returns>The column with its map, or null if the entity has none.</returns>
        private ColumnContext<TEntity> GetQuantificationContext<TEntity>(string guid, string[] dataPurposes)
            where TEntity : DynamicEntity
        {
            var columns = this.EntityDataService.GetProperties<TEntity>()
                .Select(p => new ColumnContext<TEntity>(p, this.EntityDataService.GetDataDistributionMap<double>(p)))
                .Where(c => c.Map != null)
                .ToArray();

            return columns.FirstOrDefault(c => c.Property.PropertyDescription.UniqueId == guid)
                ?? columns.FirstOrDefault(c => dataPurposes.Contains(c.Property.PropertyDescription.DataPurpose));
        }
    }
}
