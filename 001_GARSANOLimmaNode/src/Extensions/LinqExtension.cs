/*
 * Finds the zero-based position of the first element equal to an item by Equals, so "a" in [b, a,
 * a] is 1; when it is absent, the first overload returns -1 and the second returns false with
 * index 0.
 */
using System.Collections.Generic;
using System.Linq;
namespace GARSANO.LimmaNode.Extensions
{
    public static class LinqExtension
    {
        public static int IndexOf<T>(this IEnumerable<T> args, T item)
        {
            var res = args.Select((a, i) => new { Item = a, Index = i }).Where(a => a.Item.Equals(item));
            return res.Any() ? res.First().Index : -1;
        }

        public static bool IndexOf<T>(this IEnumerable<T> args, T item, out int index)
        {
            var res = args.Select((a, i) => new { Item = a, Index = i }).Where(a => a.Item.Equals(item));

            bool any = res.Any();
            index = any ? res.First().Index : 0;
            return any;
        }
    }
}
