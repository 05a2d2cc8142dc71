/*
 * Maps each catalog pickup to a seeded OrderedTransformationGenerator over its transmutation
 * group, which a predicate can narrow. Pickups whose resulting groups have the same contents share
 * one generator, so drawing for one member advances the sequence seen by all of them.
 * GetNextTransmutation looks the pickup up by index and draws a member other than itself. It
 * returns the pickup unchanged when there is no generator or no draw succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2;
using R2API;
using RoRGauntlet.Utilities.Extensions;

namespace RoRGauntlet
{
    public sealed class OrderedPickupTransmutationProvider
    {
        /// <summary>
        /// Called with the pickup and each candidate in its group. Returning false removes that
        /// candidate for that pickup only.
        /// </summary>
        public delegate bool AllowPickupTransmutationDelegate(PickupIndex from, PickupIndex to);

        /// <summary>
        /// Indexed by PickupIndex.value, and null entries mean no transmutation.
        /// </summary>
        private readonly OrderedTransformationGenerator<PickupIndex>[] _transmutationGenerators = Array.Empty<OrderedTransformationGenerator<PickupIndex>>();

        public OrderedPickupTransmutationProvider(ulong seed, AllowPickupTransmutationDelegate allowTransmutationPredicate = null)
        {
            // Keys compare by sequence contents rather than by reference, so separate lists with
            // equal elements merge into one group.
            Dictionary<IReadOnlyList<PickupIndex>, List<PickupIndex>> pickupGroupRemap = new Dictionary<IReadOnlyList<PickupIndex>, List<PickupIndex>>(Utilities.SequenceComparer<PickupIndex>.Default);

            foreach (PickupIndex pickupIndex in PickupCatalog.allPickupIndices)
            {
                IReadOnlyList<PickupIndex> availableTransmutationGroup = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(pickupIndex);
                if (availableTransmutationGroup is null)
                {
                    continue;
                }

                if (allowTransmutationPredicate is not null && availableTransmutationGroup.Count > 0)
                {
                    List<PickupIndex> tempList = null;
                    // Walking backwards keeps the remaining indices valid after RemoveAt. The
                    // group is copied only on the first rejection, so unfiltered groups are not
                    // duplicated.
                    for (int i = availableTransmutationGroup.Count - 1; i >= 0; i--)
                    {
                        if (!allowTransmutationPredicate(pickupIndex, availableTransmutationGroup[i]))
                        {
                            tempList ??= availableTransmutationGroup.ToList();
                            tempList.RemoveAt(i);
                        }
                    }

                    if (tempList is not null)
                    {
                        tempList.TrimExcess();
                        availableTransmutationGroup = tempList;
                    }
                }

                // Groups with fewer than two entries get no generator. Example: in group {A, B, C}
                // with C rejected for A only, A gets key {A, B} while B and C get {A, B, C}, which
                // gives two generators.
                if (availableTransmutationGroup.Count > 1)
                {
                    pickupGroupRemap.GetOrAddNew(availableTransmutationGroup).Add(pickupIndex);
                }
            }

            _transmutationGenerators = new OrderedTransformationGenerator<PickupIndex>[PickupCatalog.pickupCount];
            // Each group's generator seed is the next value of one Xoroshiro128Plus, so it depends
            // on the order in which the dictionary is enumerated.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(seed);
            foreach ((IReadOnlyList<PickupIndex> availableTransmutationGroup, List<PickupIndex> newPickupIndices) in pickupGroupRemap)
            {
                OrderedTransformationGenerator<PickupIndex> generator = new OrderedTransformationGenerator<PickupIndex>(rng.nextUlong, availableTransmutationGroup);
                foreach (PickupIndex pickupIndex in newPickupIndices)
                {
                    if (_transmutationGenerators.IsInBounds(pickupIndex.value))
                    {
                        if (_transmutationGenerators[pickupIndex.value] is not null)
                        {
                            // A pickup that is already assigned keeps its first generator.
                            Log.Error($"Duplicate group for {pickupIndex}");
                        }
                        else
                        {
                            _transmutationGenerators[pickupIndex.value] = generator;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the next available transmutation to <paramref name="originalPickupIndex"/>.
        /// Returns <paramref name="originalPickupIndex"/> if there is no possible transmutation.
        /// </summary>
        public PickupIndex GetNextTransmutation(PickupIndex originalPickupIndex)
        {
            OrderedTransformationGenerator<PickupIndex> transmutationGenerator = _transmutationGenerators.GetSafe(originalPickupIndex.value);
            if (transmutationGenerator is null)
            {
                return originalPickupIndex;
            }

            if (!transmutationGenerator.TryGetNextTransformation(i => i != originalPickupIndex, out PickupIndex transmutedPickupIndex))
            {
                return originalPickupIndex;
            }

            return transmutedPickupIndex;
        }
    }
}
