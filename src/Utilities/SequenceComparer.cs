/*
 * Treats two sequences as equal when they hold equal elements in the same order, with one element
 * comparer shared by equality and hashing so that equal sequences get equal hash codes.
 */
using System.Collections.Generic;
using System.Linq;

namespace RoRGauntlet.Utilities
{
    public sealed class SequenceComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        public static SequenceComparer<T> Default { get; } = new SequenceComparer<T>();

        private readonly IEqualityComparer<T> _elementComparer;

        public SequenceComparer() : this(EqualityComparer<T>.Default)
        {
        }

        public SequenceComparer(IEqualityComparer<T> elementComparer)
        {
            _elementComparer = elementComparer ??
                               throw new System.ArgumentNullException(nameof(elementComparer));
        }

        public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
        {
            // Throws if either sequence is null, as Enumerable.SequenceEqual does.
            return x.SequenceEqual(y, _elementComparer);
        }

        public int GetHashCode(IEnumerable<T> obj)
        {
            var hashCode = new System.HashCode();
            // The hash follows element order, so [1,2] and [2,1] combine differently, matching
            // SequenceEqual's order-sensitive check.
            foreach (var item in obj)
            {
                hashCode.Add(item, _elementComparer);
            }

            return hashCode.ToHashCode();
        }
    }
}
