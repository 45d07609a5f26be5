/*
 * Creates and fills derived columns on entities of one type through the entity data service.
 * GetOrCreateColumnContext registers a property, and for distribution columns a map, the first
 * time a property description's UniqueId is seen; later calls reuse the existing property. The
 * shared columnPosition counter gives each newly registered column the next visible grid position,
 * so positions follow creation order. The Transform overloads differ in their output. One writes a
 * single nullable number per entity, aggregated from the source distribution. The other two write
 * a new distribution value whose boxes come from a per-box selector. Each Transform collects its
 * rows into one batch and writes it with a single UpdateItems call.
 */
using Thermo.Magellan.EntityDataFramework;
using Thermo.Magellan.EntityDataFramework.ReportFile;
using Thermo.Magellan.EntityDataFramework.Utilities;
using GARSANO.NormalisationPlus.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GARSANO.NormalisationPlus.Utils
{

    public class ColumnContextFactory<TEntity> where TEntity : DynamicEntity
    {
        readonly EntityItemReader reader;
        readonly int creatorId;
        /// <summary>
        /// Not readonly: each newly registered property takes the current value and advances it, so
        /// two new columns get positions n and n+1.
        /// </summary>
        int columnPosition;

        public IEntityDataService Service { get; }

        public ColumnContextFactory(IEntityDataService service, int creatorId, int columnPosition)
        {
            Service = service;
            reader = service.CreateEntityItemReader();
            this.creatorId = creatorId;
            this.columnPosition = columnPosition;
        }

        public IEnumerable<TEntity> GetEntities(Func<TEntity, bool> filter = null)
        {
            IEnumerable<TEntity> items = reader.ReadAll<TEntity>();
            if (filter != null)
            {
                items = items.Where(filter);
            }

            return items;
        }

        /// <summary>
        /// Builds a fresh map with new box and level objects carrying the source's positions, names
        /// and settings, so a derived column shows the same layout; only levels of type
        /// DataDistributionLevel&lt;T&gt; are carried over.
        /// </summary>
        public DataDistributionMap<T> Clone<T>(DataDistributionMap<T> sourceMap) where T : struct, IComparable
        {
            DataDistributionMap<T> m = new DataDistributionMap<T>(
                sourceMap.Name,
                sourceMap.SingularCategoryName,
                sourceMap.PluralCategoryName,
                sourceMap.Description,
                sourceMap.SemanticTerms,
                sourceMap.SuppressedFilters);
            IEnumerable<DataDistributionBox> boxes = sourceMap.Boxes.Select((DataDistributionBox b) => new DataDistributionBox(b.Position, b.Name, b.Description, b.SemanticTerms, b.Color, b.IsFirstInGroup));
            m.SetBoxes(boxes);
            IEnumerable<DataDistributionLevel<T>> levels = sourceMap.Levels.OfType<DataDistributionLevel<T> >().Select((DataDistributionLevel<T> l) => new DataDistributionLevel<T>(l.Position, l.Name, l.Description, l.SemanticTerms, l.Color, l.ThresholdValue));
            m.SetLevels(levels, "level");
            return m;
        }

        /// <summary>
        /// The map factory runs only when no property with this UniqueId exists, so repeated calls
        /// neither clone nor register again.
        /// </summary>
        public ColumnContext<TEntity> GetOrCreateColumnContext(PropertyDescription propertyDescription, Func<DataDistributionMap<double>> mapFactory)
        {
            DataDistributionMap<double> map = null;
            var property = Service.GetEntity<TEntity>().GetProperties().OfType<PropertyAccessor<TEntity> >().FirstOrDefault(p => p.PropertyDescription.UniqueId == propertyDescription.UniqueId);
            if (property == null)
            {
                map = mapFactory();
                // The new property refers to this map through map.Id via SpecialValueTypeId, which
                // is how the else branch finds it later.
                Service.ReportFile.AddDataDistributionMaps(new[] { map });
                property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TEntity, DataDistributionValue>(propertyDescription);
                property.PlottingOptions.PlotType = PlotType.BarChart;
                property.SpecialValueTypeName = "DataDistribution";
                property.SpecialValueTypeId = map.Id;
                property.GridDisplayOptions = new GridDisplayOptions
                {
                    GridCellControlGuid = "E1DBCC89-5060-4AD2-A957-411E42F891BB",
                    DataVisibility = GridVisibility.Visible,
                    TextHAlign = GridCellHAlign.Left,
                    ColumnWidth = map.Boxes.Length * 80,
                    VisiblePosition = columnPosition++
                };
                Service.RegisterProperty(creatorId, property);
            }
            else
            {
                // The as cast yields null when no map has the property's id or the map is not a
                // double map.
                map = Service.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.Id == property.SpecialValueTypeId) as DataDistributionMap<double>;
            }

            return new ColumnContext<TEntity>(property, map);
        }

        /// <summary>
        /// Writes one nullable number per entity, computed by the aggregator over all values of the
        /// entity's source distribution; the property is registered on first use.
        /// </summary>
        public PropertyAccessor<TEntity> Transform(PropertyDescription propertyDescription, ColumnContext<TEntity> sourceContext, Func<TEntity, bool> entityFilter, Func<IEnumerable<double?>, double?> aggregator)
        {
            var property = Service.GetEntity<TEntity>().GetProperties().OfType<PropertyAccessor<TEntity>>().FirstOrDefault(p => p.PropertyDescription.UniqueId == propertyDescription.UniqueId);
            if (property == null)
            {
                property = PropertyAccessorFactory.CreateDynamicPropertyAccessor<TEntity, double?>(propertyDescription);
                property.GridDisplayOptions.VisiblePosition = columnPosition++;
                Service.RegisterProperty(creatorId, property);
            }

            var sourceAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(Service, sourceContext.Property);
            var batch = new EntityPropertyValues<TEntity>(Service, new[] { property });
            // Every entity of the type is read here, not a caller-supplied subset, so each one
            // gets a value.
            foreach (TEntity item in reader.ReadAll<TEntity>())
            {
                if (entityFilter == null || entityFilter(item))
                {
                    IEnumerable<double?> values = sourceAccessor.GetValues(item);
                    double? value = aggregator(values);
                    batch.Add(item, new object[] { value });
                }
                else
                {
                    // Entities rejected by the filter are written as null, so they hold no value
                    // in this column.
                    batch.Add(item, new object[] { null });
                }
            }

            Service.UpdateItems(batch);
            return property;
        }

        /// <summary>
        /// Writes a new distribution value for each given item only; each kept box is filled by the
        /// selector from that box's source value, which may be null.
        /// </summary>
        public ColumnContext<TEntity> Transform(PropertyDescription propertyDescription, ColumnContext<TEntity> sourceContext, IEnumerable<TEntity> items, Func<double?, DataDistributionBox, double?> selector, Func<DataDistributionBox, bool> boxFilter = null)
        {
            ColumnContext<TEntity> garsanoContext = GetOrCreateColumnContext(propertyDescription, () => Clone(sourceContext.Map));
            var sourceAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(Service, sourceContext.Property);
            var garsanoAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(Service, garsanoContext.Property);

            // A box filter limits which box positions are written; excluded boxes stay unset in
            // the new value.
            DataDistributionBox[] boxes = (boxFilter != null ? sourceContext.Map.Boxes.Where(boxFilter) : sourceContext.Map.Boxes).ToArray();
            var batch = new EntityPropertyValues<TEntity>(Service, new[] { garsanoAccessor.PropertyAccessor });
            foreach (TEntity item in items)
            {
                Dictionary<int, double?> rowValues = sourceAccessor.GetValueDictionary(item);
                DataDistributionValue garsanoVal = garsanoAccessor.DataDistributionMap.CreateValue();
                batch.Add(item, new object[] { garsanoVal });
                foreach (DataDistributionBox box in boxes)
                {
                    double? finalValue;
                    // Boxes missing from the entity's source dictionary are skipped and stay
                    // unset.
                    if (rowValues.TryGetValue(box.Position, out finalValue))
                    {
                        finalValue = selector(rowValues[box.Position], box);
                        garsanoContext.Map.SetValue(garsanoVal, box.Position, finalValue);
                    }
                }
            }

            // All rows go out in one update after the loop, so nothing is written if the loop
            // throws.
            Service.UpdateItems(batch);
            return garsanoContext;
        }

        /// <summary>
        /// Same as the previous overload, but the selector also receives the entity's whole source
        /// row, so it can decide per box based on the other boxes.
        /// </summary>
        public ColumnContext<TEntity> Transform(PropertyDescription propertyDescription, ColumnContext<TEntity> sourceContext, IEnumerable<TEntity> items, Func<Dictionary<int, double?>, double?, DataDistributionBox, double?> selector, Func<DataDistributionBox, bool> boxFilter = null)
        {
            ColumnContext<TEntity> garsanoContext = GetOrCreateColumnContext(propertyDescription, () => Clone(sourceContext.Map));
            var sourceAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(Service, sourceContext.Property);
            var garsanoAccessor = new DataDistributionMapValuesAccessor<TEntity, double>(Service, garsanoContext.Property);

            DataDistributionBox[] boxes = (boxFilter != null ? sourceContext.Map.Boxes.Where(boxFilter) : sourceContext.Map.Boxes).ToArray();
            var batch = new EntityPropertyValues<TEntity>(Service, new[] { garsanoAccessor.PropertyAccessor });
            foreach (TEntity item in items)
            {
                Dictionary<int, double?> rowValues = sourceAccessor.GetValueDictionary(item);
                DataDistributionValue garsanoVal = garsanoAccessor.DataDistributionMap.CreateValue();
                batch.Add(item, new object[] { garsanoVal });
                foreach (DataDistributionBox box in boxes)
                {
                    double? finalValue;
                    if (rowValues.TryGetValue(box.Position, out finalValue))
                    {
                        finalValue = selector(rowValues, rowValues[box.Position], box);
                        garsanoContext.Map.SetValue(garsanoVal, box.Position, finalValue);
                    }
                }
            }

            Service.UpdateItems(batch);
            return garsanoContext;
        }
    }
}
