using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTo.Utils
{
    public static class CollectionExtension
    {
        public static bool NullOrEmpty<T>(this IEnumerable<T> source) => source == null || !source.Any();

        /// <summary>
        /// Lazy: the action runs for each item as the result is enumerated.
        /// </summary>
        public static IEnumerable<T> ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
                yield return item;
            }
        }
    }
}
