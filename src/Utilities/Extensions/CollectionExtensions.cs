using System;
using System.Collections.Generic;

namespace RoRGauntlet.Utilities.Extensions
{
    public static class CollectionExtensions
    {
        public static void EnsureCapacity<T>(this List<T> list, int capacity)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            // Only ever grows. A smaller requested capacity leaves the list untouched.
            if (list.Capacity < capacity)
                list.Capacity = capacity;
        }

        public static T GetAndRemoveAt<T>(this IList<T> list, int index)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            // The element is read before removal because RemoveAt shifts later elements down. An
            // out-of-range index throws here, before anything is removed.
            var elt = list[index];
            list.RemoveAt(index);
            return elt;
        }

        /// <summary>
        /// Gets the value associated with the specified key. If the value is not found, adds a new value associated with the specified key to the dictionary.
        /// </summary>
        /// <typeparam name="TValue">The type of values in the dictionary.</typeparam>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="key">The key.</param>
        /// <returns>The existing or newly added value.</returns>
        public static TValue GetOrAddNew<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
            where TValue : new()
        {
            // Only a missing key gets a new instance. An existing entry is returned as stored,
            // even when it is null.
            if (!dictionary.TryGetValue(key, out var value))
            {
                value = new TValue();
                dictionary.Add(key, value);
            }

            return value;
        }
    }
}
