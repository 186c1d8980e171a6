// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDown.Legacy.Parameters
{
    /// <summary>
    /// PUF defaults for what a search is not told.
    /// </summary>
    public static class LegacyDefaults
    {
        /// <summary>
        /// The ion pair of a fragmentation method the information provider does not know: b/y.
        /// </summary>
        public const IonPair UnknownFragmentationMethodIonPair = IonPair.P;
    }
}

namespace TopDown.Tools
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The first item with the largest key; throws on an empty sequence.
        /// </summary>
        public static T FirstWithMax<T>(this IEnumerable<T> items, Func<T, double> key)
        {
            T best = items.First();
            double bestKey = key(best);
            foreach (T item in items)
            {
                double itemKey = key(item);
                if (itemKey > bestKey)
                {
                    best = item;
                    bestKey = itemKey;
                }
            }
            return best;
        }
    }
}
