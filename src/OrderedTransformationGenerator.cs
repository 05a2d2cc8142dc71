using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using ProperSave;
using ProperSave.Data;
using RoR2;
using RoRGauntlet.Utilities.Extensions;

namespace RoRGauntlet
{
    /// <summary>
    /// A random number generator wrapper that generates a set of unique values for each available list of values.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class OrderedTransformationGenerator<T>
    {
        private readonly WeightedSelection<T> _availableValuesSelection;

        private readonly Xoroshiro128Plus _rng;

        private List<T> _queuedTransformations = new List<T>();

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedTransformationGenerator{T}"/> class.
        /// </summary>
        /// <param name="seed">The pseudorandom seed to use during transformation.</param>
        /// <param name="availableValues">The values that can be returned by <see cref="TryGetNextTransformation(out T)"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="availableValues"/> is <see langword="null"/>.</exception>
        public OrderedTransformationGenerator(ulong seed, IEnumerable<T> availableValues)
            : this(seed, createWrapperSelection(availableValues))
        {
        }

        public OrderedTransformationGenerator(ulong seed, WeightedSelection<T> availableValues)
        {
            _availableValuesSelection = availableValues ?? throw new ArgumentNullException(nameof(availableValues));
            // The rng comes from SaveManager keyed by this source file and the seed, so instances
            // with the same seed share one state object.
            _rng = SaveManager.RNG(seed);

            if (Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ProperSave"))
            {
                InitializeSaveLoading();
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            void InitializeSaveLoading()
            {
                // The key includes the seed so each generator's queue is saved under its own
                // entry.
                string key = $"{nameof(_queuedTransformations)}#{seed}";
                SaveFile.OnGatherSaveData += dictionary => dictionary[key] = _queuedTransformations;
                if (Loading.CurrentSave?.ModdedData.TryGetValue(key, out ModdedData queuedData) == true)
                {
                    // A stored value that is not a List<T> becomes null here.
                    _queuedTransformations = queuedData.Value as List<T>;
                    Log.Info("Updated `_queuedTransformations`.");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the base available selection of the current instance contains the specified <paramref name="value"/>.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="equalityComparer"></param>
        /// <returns><see langword="true"/> if the base available selection contains <paramref name="value"/>, otherwise <see langword="false"/>.</returns>
        public bool Contains(T value, IEqualityComparer<T> equalityComparer = null)
        {
            equalityComparer ??= EqualityComparer<T>.Default;

            for (int i = 0; i < _availableValuesSelection.Count; i++)
            {
                if (equalityComparer.Equals(_availableValuesSelection.GetChoice(i).value, value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the next available value from the queued values or the base random number generator.
        /// </summary>
        /// <param name="result"></param>
        /// <returns><see langword="true"/> if a transformation was able to be calculated, otherwise <see langword="false"/>.</returns>
        public bool TryGetNextTransformation(out T result)
        {
            return TryGetNextTransformation(null, out result);
        }

        /// <summary>
        /// Gets the next available value from the queued values or the base random number generator.
        /// </summary>
        /// <param name="selector"></param>
        /// <param name="result"></param>
        /// <returns><see langword="true"/> if a transformation was able to be calculated, otherwise <see langword="false"/>.</returns>
        public bool TryGetNextTransformation(Predicate<T> selector, out T result)
        {
            // Values skipped earlier are reused first, in the order they were produced.
            for (int i = 0; i < _queuedTransformations.Count; i++)
            {
                if (selector is null || selector(_queuedTransformations[i]))
                {
                    result = _queuedTransformations.GetAndRemoveAt(i);
                    return true;
                }
            }

            if (_availableValuesSelection.Count <= 0)
            {
                Log.Error("No available values");
                result = default;
                return false;
            }

            // Attempts are capped at the square of the choice count; with 3 choices, 9 rejected
            // draws end in failure.
            int maxAttempts = _availableValuesSelection.Count * _availableValuesSelection.Count;
            int attempts = 0;
            T next = generateNext();

            while (selector is not null && !selector(next))
            {
                if (attempts >= maxAttempts)
                {
                    result = default;
                    return false;
                }

                // Rejected values are queued instead of dropped, so the sequence of values stays
                // reproducible for later calls.
                _queuedTransformations.Add(next); // Cache for next run
                next = generateNext();
                attempts++;
            }

            result = next;
            return true;
        }

        private T generateNext()
        {
            // The draw follows the selection's weights; equal weights give a uniform pick.
            return _availableValuesSelection.Evaluate(_rng.nextNormalizedFloat);
        }

        private static WeightedSelection<T> createWrapperSelection(IEnumerable<T> values)
        {
            WeightedSelection<T> selection = new WeightedSelection<T>();
            if (values is ICollection collection)
            {
                selection.EnsureCapacity(collection.Count);
            }

            foreach (T value in values)
            {
                // Every value gets weight 1, so the IEnumerable constructor picks uniformly.
                selection.AddChoice(value, 1f);
            }

            return selection;
        }
    }
}
