/*
 * Pairs a value with a count, with value equality covering both fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoRGauntlet {
    public struct GenericCountPair<T> : IEquatable<GenericCountPair<T>> {
        public T Value;
        public int Count;

        public GenericCountPair(T value, int count) {
            Value = value;
            Count = count;
        }

        public override readonly bool Equals(object obj) {
            return obj is GenericCountPair<T> pair && Equals(pair);
        }

        /// <summary>
        /// Both fields must match: (x, 2) and (x, 3) are unequal. Value is compared with the type's
        /// default equality comparer, so a null Value is handled.
        /// </summary>
        public readonly bool Equals(GenericCountPair<T> other) {
            return
                Count == other.Count
                && EqualityComparer<T>.Default.Equals(Value, other.Value);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal pairs hash alike.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(Value, Count);

        public static bool operator ==(GenericCountPair<T> left, GenericCountPair<T> right) => left.Equals(right);

        public static bool operator !=(GenericCountPair<T> left, GenericCountPair<T> right) {
            return !(left == right);
        }
    }
}
