using System;
using System.Collections.Generic;
using System.Linq;

namespace Encore.Utilities
{
    /// <summary>
    /// Extensions of List.
    /// </summary>
    public static class ListExtensions
    {
        /// <summary>
        /// Sorts the list in place, keeping the order of equal items (List.Sort does not).
        /// </summary>
        public static void StableSort<T>(this List<T> list) where T : IComparable<T>
        {
            List<T> sorted = list.OrderBy(item => item).ToList();

            list.Clear();
            list.AddRange(sorted);
        }
    }
}
