/*
 * Reads every entity of type T through its own reader and returns them as an array, optionally
 * passed through a Filter hook that subclasses can override.
 */
using System.Collections.Generic;
using System.Linq;
using Thermo.Magellan.EntityDataFramework;

namespace GARSANO.NormalisationPlus.Utils
{
    public class EntityService<T> where T : class
    {
        readonly EntityItemReader reader;

        public EntityService(IEntityDataService service)
        {
            reader = service.CreateEntityItemReader();
        }

        public T[] GetEntites(bool isFiltered)
        {
            IEnumerable<T> items = reader.ReadAll<T>();
            if (isFiltered)
            {
                items = Filter(items);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Base version keeps every item; subclasses narrow the set here.
        /// </summary>
        protected virtual IEnumerable<T> Filter(IEnumerable<T> items)
        {
            return items;
        }
    }
}
