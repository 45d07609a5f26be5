using Thermo.Magellan.EntityDataFramework;


namespace GARSANO.LimmaNode.Utils
{
    /// <summary>
    /// Extension methods that read and set a property's UniqueId through a single pair of calls.
    /// </summary>
    public static class CompatibilityHelper
    {
        /// <summary>
        /// Determines whether this <see cref="PropertyDescription"/> has the specified identifier.
        /// </summary>
        public static bool HasGuid(this PropertyDescription propertyDescription, string guid)
        {
            return propertyDescription.UniqueId == guid;
        }

        /// <summary>
        /// Determines whether this <see cref="PropertyAccessor"/> has the specified identifier.
        /// </summary>
        public static bool HasGuid(this PropertyAccessor accessor, string guid)
        {
            return accessor.PropertyDescription.HasGuid(guid);
        }

        /// <summary>
        /// Sets the provided identifier.
        /// </summary>
        public static void SetGuid(this PropertyDescription propertyDescription, string guid)
        {
            propertyDescription.UniqueId = guid;
        }

        /// <summary>
        /// Sets the provided identifier.
        /// </summary>
        public static void SetGuid(this PropertyAccessor accessor, string guid)
        {
            accessor.PropertyDescription.SetGuid(guid);
        }
    }
}
