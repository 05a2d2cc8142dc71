using System;
using System.Collections.Generic;
using RoR2;

namespace RoRGauntlet.Utilities.Extensions
{
    /// <summary>
    /// Helpers for searching and sizing WeightedSelection without touching weights.
    /// </summary>
    public static class WeightedSelectionExtensions
    {
        /// <summary>
        /// Searches for a specific value and returns the zero-based index of the first occurrence of that value. 
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="weightedSelection">The <see cref="WeightedSelection{T}"/> to search.</param>
        /// <param name="value">The value to search for.</param>
        /// <param name="comparer">The comparer for determining equality, or <see cref="EqualityComparer{T}.Default"/> if <see langword="null"/>.</param>
        /// <returns>The zero-based index of the first occurrence of that value, or <c>-1</c> if not found.</returns>
        public static int FindChoiceIndex<T>(this WeightedSelection<T> weightedSelection, T value, IEqualityComparer<T> comparer = null)
        {
            if (weightedSelection == null)
                throw new ArgumentNullException(nameof(weightedSelection));

            // A null comparer falls back to default equality for T.
            if (comparer == null)
                comparer = EqualityComparer<T>.Default;

            // A linear scan where the first match wins. Weights play no part, and an empty
            // selection returns -1.
            for (var i = 0; i < weightedSelection.Count; i++)
            {
                var choice = weightedSelection.GetChoice(i);
                // The stored choice value is passed first and the searched value second, which
                // matters for asymmetric comparers.
                if (comparer.Equals(choice.value, value))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Ensures that the capacity of this weighted selection is at least the specified capacity.
        /// </summary>
        /// <typeparam name="T">The value type.</typeparam>
        /// <param name="weightedSelection">The <see cref="WeightedSelection{T}"/> to ensure capacity of.</param>
        /// <param name="capacity">The capacity.</param>
        public static void EnsureCapacity<T>(this WeightedSelection<T> weightedSelection, int capacity)
        {
            if (weightedSelection == null)
                throw new ArgumentNullException(nameof(weightedSelection));

            // Only ever grows. A smaller requested capacity leaves the selection unchanged.
            if (weightedSelection.Capacity < capacity)
                weightedSelection.Capacity = capacity;
        }
    }
}
