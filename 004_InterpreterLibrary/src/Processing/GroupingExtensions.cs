using System;
using System.Collections.Generic;
using System.Linq;

namespace InterpreterLibrary.Processing
{
    internal static class GroupingExtensions
    {
        /// <summary>
        /// Orders the items by key and starts a new group where a key lies more than tolerance
        /// beyond the first key of the current group; groups come in ascending key order.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> GroupWithTolerance<T>(this IEnumerable<T> source, double tolerance, Func<T, int> key)
        {
            var groups = new List<List<T>>();
            foreach (var item in source.OrderBy(key))
            {
                if (groups.Count == 0 || key(item) - key(groups.Last()[0]) > tolerance)
                {
                    groups.Add(new List<T>());
                }
                groups.Last().Add(item);
            }
            return groups;
        }
    }
}
