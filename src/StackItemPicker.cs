/*
 * Draws values one at a time from counted stacks, favouring values with more copies left, and
 * decrements the chosen stack. Each call builds a randomly ordered list of (value, level) entries.
 * It takes the first entry whose stack still holds at least that level and that the optional
 * selector accepts. The only randomness is the supplied Xoroshiro128Plus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace RoRGauntlet;

public sealed class StackItemPicker<T>
{
    private readonly IReadOnlyCollection<T> _allAvailableValues;
    /// <summary>
    /// The picker's remaining supply. TryTakeNext decrements counts in this array.
    /// </summary>
    private readonly GenericCountPair<T>[] _availableStacks;

    private readonly Xoroshiro128Plus _rng;

    private readonly IEqualityComparer<T> _comparer;

    public StackItemPicker(
        IReadOnlyCollection<T> allAvailableValues,
        IEnumerable<GenericCountPair<T>> stacks,
        Xoroshiro128Plus rng,
        IEqualityComparer<T> comparer = null
    )
    {
        _allAvailableValues = allAvailableValues ?? throw new ArgumentNullException(nameof(allAvailableValues));
        _availableStacks = (stacks ?? throw new ArgumentNullException(nameof(stacks))).ToArray();

        _rng = rng ?? throw new ArgumentNullException(nameof(rng));
        _comparer = comparer ?? EqualityComparer<T>.Default;
    }

    /// <summary>
    /// Returns the first matching stack or -1. With duplicate values, only the first such stack is
    /// ever drawn from.
    /// </summary>
    private int findStackIndex(T value)
    {
        for (int i = 0; i < _availableStacks.Length; i++)
        {
            GenericCountPair<T> pair = _availableStacks[i];
            if (_comparer.Equals(pair.Value, value))
            {
                return i;
            }
        }

        return -1;
    }

    public bool TryTakeNext(out T result) => TryTakeNext(null, out result);

    public bool TryTakeNext(Predicate<T> selector, out T result)
    {
        // weight is the largest remaining count. If every stack is empty it stays 0, the list
        // below stays empty and the call returns false.
        int weight = 0;
        foreach (GenericCountPair<T> stack in _availableStacks)
        {
            weight = Mathf.Max(weight, stack.Count);
        }

        // Temporary generated list, not used elsewhere
        var availableValuesPerCount = new List<GenericCountPair<T>>(_allAvailableValues.Count * weight);

        // Inserting each entry at a uniform position among Count + 1 slots yields a uniformly
        // shuffled list. Each call draws one random number per entry.
        for (int i = 0; i < weight; i++)
        {
            foreach (T x in _allAvailableValues)
            {
                var pair = new GenericCountPair<T>(x, i + 1);

                // This is weird but whatever added 1 to range max - not indexer. huh
                availableValuesPerCount.Insert(_rng.RangeInt(0, availableValuesPerCount.Count + 1), pair);
            }
        }

        // Random order into the ordered _availableStacks
        foreach (GenericCountPair<T> pair in availableValuesPerCount)
        {
            // An entry qualifies when its stack still holds at least its level. For example,
            // stacks A:3 and B:1 give six entries, of which A1, A2, A3 and B1 qualify, so with no
            // selector A comes first with chance 3/4. Values without a stack are skipped.
            int availableIndex = findStackIndex(pair.Value);
            if (availableIndex >= 0)
            {
                ref GenericCountPair<T> stack = ref _availableStacks[availableIndex];

                if (stack.Count > 0 && stack.Count >= pair.Count)
                {
                    // A rejected entry does not end the search, so later entries of other values
                    // can still be taken.
                    if (selector == null || selector(pair.Value))
                    {
                        stack.Count--;
                        result = pair.Value;
                        return true;
                    }
                }
            }
        }

        result = default;
        return false;
    }
}
