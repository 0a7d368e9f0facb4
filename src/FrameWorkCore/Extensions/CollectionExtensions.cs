/*
 * A null-safe emptiness test; Any stops at the first element, so at most one item is enumerated.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quantum
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// 集合为null或没有元素
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            return source == null || !source.Any();
        }
    }
}
