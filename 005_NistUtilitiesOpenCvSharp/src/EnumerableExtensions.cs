using System;
using System.Collections.Generic;
using System.Linq;

namespace NistUtilities
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The median of the larger half of the values: of 1, 2, 3, 10 and 20 that is 10, the
        /// middle of 3, 10 and 20.
        /// </summary>
        public static double MedianOfLargerHalf<T>(this IEnumerable<T> source, Func<T, int> selector)
        {
            var values = source.Select(selector).OrderBy(v => v).ToArray();
            var largerHalf = values.Skip(values.Length / 2).ToArray();
            var middle = largerHalf.Length / 2;
            return largerHalf.Length % 2 == 1 ? largerHalf[middle] : (largerHalf[middle - 1] + largerHalf[middle]) / 2d;
        }
    }
}
