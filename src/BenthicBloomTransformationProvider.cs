/*
 * Supplies the seeded choices for item upgrades: which held item to give up and what it becomes. A
 * static pool of all tier 1 and tier 2 items, filled once the item catalog initializes, forms the
 * take order. Tier 1 items map to the run's available tier 2 drops, and tier 2 items map to its
 * tier 3 drops. Ordering is left to OrderedTransformationGenerator, each instance seeded from one
 * shared generator.
 */
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RoRGauntlet
{
    public sealed class BenthicBloomTransformationProvider
    {
        /// <summary>
        /// Empty until Init runs, so a provider built earlier gets an empty take order and
        /// TryGetNextItemToTake fails.
        /// </summary>
        private static ItemIndex[] _availableInputItems = Array.Empty<ItemIndex>();

        private readonly Dictionary<ItemTier, OrderedTransformationGenerator<ItemIndex>> _tierTransformationGenerators;
        private readonly OrderedTransformationGenerator<ItemIndex> _itemTakeOrderGenerator;

        [SystemInitializer(typeof(ItemCatalog))]
        private static void Init()
        {
            _availableInputItems = ItemCatalog.allItemDefs.Where(item => item && (item.tier is ItemTier.Tier1 or ItemTier.Tier2)).Select(item => item.itemIndex).ToArray();
        }

        public BenthicBloomTransformationProvider(ulong seed, Run run)
        {
            // Pickups with no definition or no item map to None and are dropped.
            IEnumerable<ItemIndex> dropListToItemIndices(IEnumerable<PickupIndex> pickupIndices) => pickupIndices.Select(pickupIndex => PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None).Where(i => i != ItemIndex.None);

            // Seeds are drawn in a fixed order (take order, then Tier1, then Tier2), so reordering
            // these constructions changes every sequence for the same seed.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(seed);
            _itemTakeOrderGenerator = new OrderedTransformationGenerator<ItemIndex>(rng.nextUlong, _availableInputItems);

            _tierTransformationGenerators = new Dictionary<ItemTier, OrderedTransformationGenerator<ItemIndex>>
            {
                {ItemTier.Tier1,new OrderedTransformationGenerator<ItemIndex>(rng.nextUlong,dropListToItemIndices(run.availableTier2DropList))},
                {ItemTier.Tier2,new OrderedTransformationGenerator<ItemIndex>(rng.nextUlong,dropListToItemIndices(run.availableTier3DropList))}
            };
        }

        public bool IsValidItemToTake(ItemIndex itemIndex)
        {
            return _itemTakeOrderGenerator.Contains(itemIndex);
        }

        public bool TryGetNextItemToTake(ICollection<ItemIndex> availableItems, out ItemIndex nextItemToTake)
        {
            // Returns false without consulting the generator when no held item belongs to the take
            // order.
            if (!availableItems.Any(IsValidItemToTake))
            {
                nextItemToTake = ItemIndex.None;
                return false;
            }

            return _itemTakeOrderGenerator.TryGetNextTransformation(availableItems.Contains, out nextItemToTake);
        }

        public bool TryGetNextTransformation(ItemIndex original, out ItemIndex transformation)
        {
            ItemDef originalItemDef = ItemCatalog.GetItemDef(original);
            if (!originalItemDef)
            {
                transformation = ItemIndex.None;
                return false;
            }

            // Tiers other than 1 and 2 have no generator and get no transformation.
            if (!_tierTransformationGenerators.TryGetValue(originalItemDef.tier, out OrderedTransformationGenerator<ItemIndex> generator))
            {
                transformation = ItemIndex.None;
                return false;
            }

            // First asks for the next result sharing a Damage, Utility or Healing tag with the
            // original; the unfiltered call runs only if that fails. For example, a Damage item
            // may become a Damage+Healing item but passes over a Utility-only one.
            return generator.TryGetNextTransformation(itemIndex =>
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(itemIndex);
                if (!itemDef)
                {
                    return false;
                }

                bool tagSharedDamage = originalItemDef.ContainsTag(ItemTag.Damage) && itemDef.ContainsTag(ItemTag.Damage);
                bool tagSharedUtility = originalItemDef.ContainsTag(ItemTag.Utility) && itemDef.ContainsTag(ItemTag.Utility);
                bool tagSharedHealth = originalItemDef.ContainsTag(ItemTag.Healing) && itemDef.ContainsTag(ItemTag.Healing);
                return tagSharedDamage || tagSharedUtility || tagSharedHealth;
            }, out transformation) || generator.TryGetNextTransformation(out transformation);
        }
    }
}
