/*
 * Pairs a property accessor with the data distribution map that decodes its per-box values. One
 * GetValues reads a single entity across many boxes and keeps missing values as null. The other
 * reads many entities in one box and turns missing values into 0.
 */
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Model
{
    public class ColumnContext<TEntity> where TEntity : class
    {
        public PropertyAccessor<TEntity> Property { get; }
        public DataDistributionMap<double> Map { get; }

        public ColumnContext(PropertyAccessor<TEntity> property, DataDistributionMap<double> map)
        {
            this.Property = property;
            this.Map = map;
        }

        public IEnumerable<double?> GetValues(TEntity entity, IEnumerable<DataDistributionBox> boxes)
        {
            var distribution = this.Property.GetValue(entity) as DataDistributionValue;
            return boxes.Select(b => this.Map.GetValue(distribution, b.Position));
        }

        public IEnumerable<double> GetValues(IEnumerable<TEntity> entities, DataDistributionBox box)
        {
            return entities.Select(e =>
            {
                var distribution = this.Property.GetValue(e) as DataDistributionValue;
                // Because missing becomes 0, every entity still yields one element, e.g. three
                // entities always give three values.
                return this.Map.GetValue(distribution, box.Position) ?? 0;
            });
        }
    }
}
