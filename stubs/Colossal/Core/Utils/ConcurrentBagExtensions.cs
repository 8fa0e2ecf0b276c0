// Stand-in for the maker's core library (Colossal.Core.Utils): ConcurrentBag helpers.
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Colossal.Core.Utils
{
    public static class ConcurrentBagExtensions
    {
        public static void AddRange<T>(this ConcurrentBag<T> bag, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                bag.Add(item);
            }
        }
    }
}
