using System;
using System.Collections.Generic;
using RoR2;

namespace RoRGauntlet.Utilities.Extensions
{
    public static class RngExtensions
    {
        /// <summary>
        /// Selects a random element with uniform probability.
        /// </summary>
        /// <typeparam name="T">The element type.</typeparam>
        /// <param name="rng">The random number generator.</param>
        /// <param name="elements">The <see cref="IReadOnlyList{T}"/> to select from.</param>
        /// <returns>The selected element.</returns>
        public static T NextElementUniform<T>(this Xoroshiro128Plus rng, IReadOnlyList<T> elements)
        {
            if (rng == null)
                throw new ArgumentNullException(nameof(rng));

            if (elements == null)
                throw new ArgumentNullException(nameof(elements));

            // An empty list is rejected here, so RangeInt is never called with an empty range.
            if (elements.Count == 0)
                throw new ArgumentException("Cannot select an element from an empty list", nameof(elements));

            // The upper bound is exclusive, so a list of 3 yields index 0, 1 or 2.
            return elements[rng.RangeInt(0, elements.Count)];
        }
    }
}
