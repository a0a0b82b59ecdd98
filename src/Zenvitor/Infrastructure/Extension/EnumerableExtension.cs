using System;
using System.Collections.Generic;

namespace Zenvitor.Infrastructure.Extension
{
    /// <summary>
    /// Helpers on sequences.
    /// </summary>
    public static class EnumerableExtension
    {
        /// <summary>
        /// Runs the action on each element in order.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (T item in source)
            {
                action(item);
            }
        }
    }
}
