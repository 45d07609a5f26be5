// Stand-in of the host's entity data framework, written from the nodes' calls: an in-memory report
// with one store of entities a type, their registered properties and the data distribution maps.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Thermo.Magellan.EntityDataFramework.ReportFile;

namespace Thermo.Magellan.EntityDataFramework
{
    public interface IDynamicEntity
    {
    }

    public abstract class DynamicEntity : IDynamicEntity
    {
    }

    public class PropertyDescription
    {
        public string UniqueId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string FormatString { get; set; }
        public string DataPurpose { get; set; }
    }

    public enum PlotType
    {
        BarChart,
        DynamicBoxPlot,
        Box
    }

    public enum GridVisibility
    {
        Visible,
        VisibleAndSelected,
        Column
    }

    public enum GridCellHAlign
    {
        Left,
        GeneralAlign,
        Near
    }

    public class GridDisplayOptions
    {
        public string GridCellControlGuid { get; set; }
        public GridVisibility DataVisibility { get; set; }
        public GridCellHAlign TextHAlign { get; set; }
        public int ColumnWidth { get; set; }
        public int VisiblePosition { get; set; }
    }

    public class PlottingOptions
    {
        public PlotType PlotType { get; set; }
    }

    /// <summary>
    /// A property of an entity type; it keeps the value of each entity.
    /// </summary>
    public abstract class PropertyAccessor
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();

        internal PropertyAccessor(PropertyDescription propertyDescription, string name)
        {
            this.PropertyDescription = propertyDescription;
            this.Name = name;
        }

        public PropertyDescription PropertyDescription { get; }
        public string Name { get; }
        public GridDisplayOptions GridDisplayOptions { get; set; } = new GridDisplayOptions();
        public PlottingOptions PlottingOptions { get; set; } = new PlottingOptions();
        public string SpecialValueTypeName { get; set; }
        public Guid SpecialValueTypeId { get; set; }

        /// <summary>
        /// Null where the entity has no value.
        /// </summary>
        public object GetValue(object entity)
        {
            return this.values.TryGetValue(entity, out var value) ? value : null;
        }

        internal void SetValue(object entity, object value)
        {
            this.values[entity] = value;
        }
    }

    public class PropertyAccessor<TEntity> : PropertyAccessor where TEntity : class
    {
        internal PropertyAccessor(PropertyDescription propertyDescription, string name) : base(propertyDescription, name)
        {
        }
    }

    public static class PropertyAccessorFactory
    {
        /// <summary>
        /// The property is named after its display name unless a name is given; TValue is not
        /// checked, a property keeps any value.
        /// </summary>
        public static PropertyAccessor<TEntity> CreateDynamicPropertyAccessor<TEntity, TValue>(PropertyDescription propertyDescription, string name = null)
            where TEntity : class
        {
            return new PropertyAccessor<TEntity>(propertyDescription, name ?? propertyDescription.DisplayName);
        }
    }

    public class EntityPropertyData
    {
        internal EntityPropertyData(PropertyAccessor property)
        {
            this.Property = property;
        }

        public PropertyAccessor Property { get; }
        public Guid SpecialValueTypeId => this.Property.SpecialValueTypeId;
    }

    /// <summary>
    /// One entity type of the report: its entities and its registered properties.
    /// </summary>
    public class EntityType
    {
        internal readonly List<object> Items = new List<object>();
        internal readonly List<PropertyAccessor> Properties = new List<PropertyAccessor>();

        internal EntityType(string displayName)
        {
            this.DisplayName = displayName;
        }

        public string DisplayName { get; }

        public IEnumerable<EntityPropertyData> Values => this.Properties.Select(p => new EntityPropertyData(p));

        public IEnumerable<PropertyAccessor> GetProperties()
        {
            return this.Properties;
        }
    }

    public class DataDistributionBox
    {
        public DataDistributionBox(int position, string name, string description, string semanticTerms = null, Color color = default, bool isFirstInGroup = false)
        {
            this.Position = position;
            this.Name = name;
            this.Description = description;
            this.SemanticTerms = semanticTerms;
            this.Color = color;
            this.IsFirstInGroup = isFirstInGroup;
        }

        public int Position { get; }
        public string Name { get; }
        public string Description { get; }
        public string SemanticTerms { get; }
        public Color Color { get; }
        public bool IsFirstInGroup { get; }
    }

    /// <summary>
    /// One number a box position, read and written through the map it was created by.
    /// </summary>
    public class DataDistributionValue
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        internal DataDistributionValue()
        {
        }
    }

    public abstract class DataDistributionMap
    {
        internal DataDistributionMap(string mapName, string name, string symbol, string description, string uniqueId, string suppressedFilters)
        {
            this.Name = mapName;
            this.SingularCategoryName = name;
            this.PluralCategoryName = symbol;
            this.Description = description;
            this.SemanticTerms = uniqueId;
            this.SuppressedFilters = suppressedFilters;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string SingularCategoryName { get; }
        public string PluralCategoryName { get; }
        public string Description { get; }
        public string SemanticTerms { get; }
        public string SuppressedFilters { get; }
        public DataDistributionBox[] Boxes { get; private set; } = new DataDistributionBox[0];
        public DataDistributionLevel[] Levels { get; private set; } = new DataDistributionLevel[0];

        public void SetBoxes(IEnumerable<DataDistributionBox> boxes)
        {
            this.Boxes = boxes.ToArray();
        }

        /// <summary>
        /// The name given to the levels is not kept.
        /// </summary>
        public void SetLevels(IEnumerable<DataDistributionLevel> levels, string levelsName = null)
        {
            this.Levels = levels.ToArray();
        }

        public DataDistributionValue CreateValue()
        {
            return new DataDistributionValue();
        }
    }

    public class DataDistributionMap<T> : DataDistributionMap where T : struct, IComparable
    {
        public DataDistributionMap(string mapName, string name, string symbol, string description, string uniqueId, string suppressedFilters = null)
            : base(mapName, name, symbol, description, uniqueId, suppressedFilters)
        {
        }

        /// <summary>
        /// Null for a missing value or a missing distribution.
        /// </summary>
        public T? GetValue(DataDistributionValue value, int position)
        {
            return value != null && value.Values.TryGetValue(position, out var number) ? (T?)number : null;
        }

        public void SetValue(DataDistributionValue value, int position, T? number)
        {
            value.Values[position] = number;
        }
    }

    /// <summary>
    /// Reads one box of a distribution property.
    /// </summary>
    public class DataDistributionMapPropertyAccessor<TEntity, T> where TEntity : class where T : struct, IComparable
    {
        private readonly PropertyAccessor property;
        private readonly DataDistributionMap<T> map;
        private readonly int position;

        public DataDistributionMapPropertyAccessor(PropertyAccessor property, DataDistributionMap<T> map, int position)
        {
            this.property = property;
            this.map = map;
            this.position = position;
        }

        public T? GetValue(TEntity entity)
        {
            return this.map.GetValue(this.property.GetValue(entity) as DataDistributionValue, this.position);
        }
    }

    /// <summary>
    /// A batch of values, one row an entity and one value a property, written by UpdateItems.
    /// </summary>
    public class EntityPropertyValues<TEntity> where TEntity : class
    {
        internal readonly PropertyAccessor<TEntity>[] Properties;
        internal readonly List<KeyValuePair<TEntity, object[]>> Rows = new List<KeyValuePair<TEntity, object[]>>();

        public EntityPropertyValues(IEntityDataService service, IEnumerable<PropertyAccessor<TEntity>> properties)
        {
            this.Properties = properties.ToArray();
        }

        public void Add(TEntity entity, params object[] values)
        {
            this.Rows.Add(new KeyValuePair<TEntity, object[]>(entity, values));
        }
    }

    public class EntityReportFile
    {
        private readonly List<DataDistributionMap> maps = new List<DataDistributionMap>();

        public IEnumerable<DataDistributionMap> DataDistributionMaps => this.maps;

        public void AddDataDistributionMaps(params DataDistributionMap[] maps)
        {
            this.maps.AddRange(maps);
        }
    }

    public class EntityItemReader
    {
        private readonly IEntityDataService service;

        internal EntityItemReader(IEntityDataService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Reads every entity of the type; query criteria are not applied by this stand-in.
        /// </summary>
        public IEnumerable<T> ReadAll<T>(params object[] criteria) where T : class
        {
            return this.service.GetEntity<T>().Items.Cast<T>();
        }
    }

    public interface IEntityDataService
    {
        EntityReportFile ReportFile { get; }
        EntityItemReader CreateEntityItemReader();
        EntityType GetEntity<T>() where T : class;
        bool ContainsEntity<T>() where T : class;
        IEnumerable<PropertyAccessor<T>> GetProperties<T>(string dataPurpose = null) where T : class;
        void RegisterProperty<T>(int creatorId, PropertyAccessor<T> property) where T : class;
        void UpdateItems<T>(EntityPropertyValues<T> values) where T : class;
    }

    /// <summary>
    /// The report that the host hands to its nodes.
    /// </summary>
    public class EntityDataService : IEntityDataService
    {
        private readonly Dictionary<Type, EntityType> entities = new Dictionary<Type, EntityType>();

        public EntityReportFile ReportFile { get; } = new EntityReportFile();

        /// <summary>
        /// The host's part: puts the entities of one type into the report.
        /// </summary>
        public void AddEntities<T>(string displayName, IEnumerable<T> items) where T : class
        {
            var entity = new EntityType(displayName);
            entity.Items.AddRange(items);
            this.entities[typeof(T)] = entity;
        }

        public EntityItemReader CreateEntityItemReader()
        {
            return new EntityItemReader(this);
        }

        /// <summary>
        /// A type the report does not hold gives an empty entity type.
        /// </summary>
        public EntityType GetEntity<T>() where T : class
        {
            return this.entities.TryGetValue(typeof(T), out var entity) ? entity : new EntityType(typeof(T).Name);
        }

        public bool ContainsEntity<T>() where T : class
        {
            return this.entities.ContainsKey(typeof(T));
        }

        /// <summary>
        /// All properties of the type when no data purpose is given.
        /// </summary>
        public IEnumerable<PropertyAccessor<T>> GetProperties<T>(string dataPurpose = null) where T : class
        {
            return this.GetEntity<T>().Properties.OfType<PropertyAccessor<T>>()
                .Where(p => dataPurpose == null || p.PropertyDescription.DataPurpose == dataPurpose);
        }

        public void RegisterProperty<T>(int creatorId, PropertyAccessor<T> property) where T : class
        {
            this.GetEntity<T>().Properties.Add(property);
        }

        public void UpdateItems<T>(EntityPropertyValues<T> values) where T : class
        {
            foreach (var row in values.Rows)
            {
                for (int i = 0; i < values.Properties.Length; i++)
                {
                    values.Properties[i].SetValue(row.Key, row.Value[i]);
                }
            }
        }
    }
}

namespace Thermo.Magellan.EntityDataFramework.ReportFile
{
    public abstract class DataDistributionLevel
    {
        internal DataDistributionLevel(int position, string name, string description, string semanticTerms, Color color)
        {
            this.Position = position;
            this.Name = name;
            this.Description = description;
            this.SemanticTerms = semanticTerms;
            this.Color = color;
        }

        public int Position { get; }
        public string Name { get; }
        public string Description { get; }
        public string SemanticTerms { get; }
        public Color Color { get; }
    }

    public class DataDistributionLevel<T> : DataDistributionLevel where T : struct, IComparable
    {
        public DataDistributionLevel(int position, string name, string description, string semanticTerms, Color color, T thresholdValue)
            : base(position, name, description, semanticTerms, color)
        {
            this.ThresholdValue = thresholdValue;
        }

        public T ThresholdValue { get; }
    }
}

namespace Thermo.Magellan.EntityDataFramework.Utilities
{
    /// <summary>
    /// Reads all boxes of a distribution property; the map is the one the property points at.
    /// </summary>
    public class DataDistributionMapValuesAccessor<TEntity, T> where TEntity : class where T : struct, IComparable
    {
        public DataDistributionMapValuesAccessor(IEntityDataService service, PropertyAccessor<TEntity> propertyAccessor)
        {
            this.PropertyAccessor = propertyAccessor;
            this.DataDistributionMap = service.ReportFile.DataDistributionMaps.FirstOrDefault(m => m.Id == propertyAccessor.SpecialValueTypeId) as DataDistributionMap<T>;
        }

        public PropertyAccessor<TEntity> PropertyAccessor { get; }
        public DataDistributionMap<T> DataDistributionMap { get; }

        /// <summary>
        /// One value a box, in box order, null where missing.
        /// </summary>
        public IEnumerable<T?> GetValues(TEntity entity)
        {
            var value = this.PropertyAccessor.GetValue(entity) as DataDistributionValue;
            return this.DataDistributionMap.Boxes.Select(b => this.DataDistributionMap.GetValue(value, b.Position)).ToArray();
        }

        /// <summary>
        /// Every box position of the map, with null where the value is missing.
        /// </summary>
        public Dictionary<int, T?> GetValueDictionary(TEntity entity)
        {
            var value = this.PropertyAccessor.GetValue(entity) as DataDistributionValue;
            return this.DataDistributionMap.Boxes.ToDictionary(b => b.Position, b => this.DataDistributionMap.GetValue(value, b.Position));
        }
    }

    public static class DataDistributionMapValuesAccessorFactory
    {
        /// <summary>
        /// False, with no accessor, where the property is missing or has no map of T.
        /// </summary>
        public static bool TryCreate<TEntity, T>(IEntityDataService service, PropertyAccessor<TEntity> property, out DataDistributionMapValuesAccessor<TEntity, T> accessor)
            where TEntity : class where T : struct, IComparable
        {
            accessor = property == null ? null : new DataDistributionMapValuesAccessor<TEntity, T>(service, property);
            if (accessor?.DataDistributionMap == null)
            {
                accessor = null;
                return false;
            }
            return true;
        }
    }
}
