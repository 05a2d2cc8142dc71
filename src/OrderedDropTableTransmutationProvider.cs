/*
 * Builds a deterministic stream of replacement pickups from a drop table. Reflection finds the
 * table's weighted selection of UniquePickup, and its pickup indices and weights are copied into
 * an OrderedTransformationGenerator. GetNextTransmutation then draws from that generator, skipping
 * the pickup being replaced. When no selection is found, the provider stays inert and returns
 * pickups unchanged.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using RoR2;

namespace RoRGauntlet
{
    public sealed class OrderedDropTableTransmutationProvider
    {
        /// <summary>
        /// Null when the drop table exposed no selection, and GetNextTransmutation checks for that.
        /// </summary>
        private readonly OrderedTransformationGenerator<PickupIndex> _transmutationGenerator;

        /// <summary>
        /// Initializes a new instance of the <see cref="OrderedDropTableTransmutationProvider"/> class.
        /// </summary>
        /// <param name="seed">The pseudorandom seed to use for deterministically selecting transformations.</param>
        /// <param name="dropTable">The drop table to read transformations from.</param>
        /// <exception cref="ArgumentNullException"><paramref name="dropTable"/> is <see langword="null"/>.</exception>
        public OrderedDropTableTransmutationProvider(ulong seed, PickupDropTable dropTable)
        {
            // The Unity bool conversion also treats a destroyed table as null.
            if (!dropTable)
            {
                throw new ArgumentNullException(nameof(dropTable));
            }

            Type type = dropTable.GetType();
            // Only found fields are cached, so a type without such a field is rescanned on every
            // construction.
            if (!_dropTableWeightedSelectionFieldCache.TryGetValue(type, out FieldInfo fieldInfo))
            {
                foreach (FieldInfo fieldInfoIterator in type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
                {
                    // The first field whose type is exactly WeightedSelection<UniquePickup> wins,
                    // and fields of any other selection type are not matched.
                    if (fieldInfoIterator.FieldType == typeof(WeightedSelection<UniquePickup>))
                    {
                        fieldInfo = fieldInfoIterator;
                        _dropTableWeightedSelectionFieldCache.Add(type, fieldInfoIterator);
                        break;
                    }
                }
            }

            if (fieldInfo?.GetValue(dropTable) is WeightedSelection<UniquePickup> dropTableSelection)
            {
                // Weights are copied per entry, so a pickup with weight 2 stays twice as likely as
                // one with weight 1.
                WeightedSelection<PickupIndex> pickupSelection = new WeightedSelection<PickupIndex>(dropTableSelection.Count);
                for (int i = 0; i < dropTableSelection.Count; i++)
                {
                    WeightedSelection<UniquePickup>.ChoiceInfo choice = dropTableSelection.GetChoice(i);
                    pickupSelection.AddChoice(choice.value.pickupIndex, choice.weight);
                }

                _transmutationGenerator = new OrderedTransformationGenerator<PickupIndex>(seed, pickupSelection);
            }
            else
            {
                Log.Error($"No drop table selector on {dropTable}");
            }
        }

        // PERF: Cache known drop tables.
        private static readonly Dictionary<Type, FieldInfo> _dropTableWeightedSelectionFieldCache = new Dictionary<Type, FieldInfo>();

        /// <summary>
        /// Gets the next available transmutation to <paramref name="originalPickup"/>.
        /// Returns <paramref name="originalPickup"/> if there is no possible transmutation.
        /// </summary>
        public UniquePickup GetNextTransmutation(UniquePickup originalPickup)
        {
            if (_transmutationGenerator is null)
            {
                return originalPickup;
            }

            // The predicate rejects the original index. Rejected draws are queued inside the
            // generator for later calls, and after Count squared rejected draws the call gives up
            // and the original is returned.
            if (!_transmutationGenerator.TryGetNextTransformation(i => i != originalPickup.pickupIndex, out PickupIndex transmutedPickupIndex))
            {
                return originalPickup;
            }

            return originalPickup.WithPickupIndex(transmutedPickupIndex);
        }
    }
}
