/*
 * Makes the item upgrades done by CharacterMaster.TryCloverVoidUpgrades follow the run seed for
 * player-controlled masters. On each run start a fresh provider is built from a generator seeded
 * with the run seed. An IL patch then inserts two calls into the upgrade routine. The first swaps
 * the randomly indexed item for the one getNextItemToTransform returns and saves it in an added
 * local. The second hands that saved item to tryOverrideTransformedItem, which writes the result
 * into the routine's ItemDef local and jumps past the game's own selection; while the provider is
 * null both calls leave the game's choices in place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MonoMod.Cil;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using RoR2;
using RoRGauntlet.Utilities.Extensions;
using UnityEngine;
using Log = RoRGauntlet.Log;
using Run = RoR2.Run;

namespace RoRGauntlet
{
    public sealed class BenthicBloomSeeding : MonoBehaviour
    {
        private delegate bool TryOverrideTransformedItemDelegate(ItemIndex itemToTransform, CharacterMaster master, ref ItemDef transformedItem);

        private BenthicBloomTransformationProvider _bloomTransformationProvider;

        private void OnEnable()
        {
            RunHooks.OnRunPostStartGlobal += onRunPostStartGlobal;

            IL.RoR2.CharacterMaster.TryCloverVoidUpgrades += CharacterMaster_TryCloverVoidUpgrades;
        }

        private void OnDisable()
        {
            RunHooks.OnRunPostStartGlobal -= onRunPostStartGlobal;

            IL.RoR2.CharacterMaster.TryCloverVoidUpgrades -= CharacterMaster_TryCloverVoidUpgrades;
        }

        private void onRunPostStartGlobal(Run run)
        {
            // XOR with a fixed constant derives a seed that stays deterministic for a given run
            // seed; the first value drawn seeds the provider.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(run.seed ^ 4306753478567);
            _bloomTransformationProvider = new BenthicBloomTransformationProvider(rng.nextUlong, run);
        }

        private void CharacterMaster_TryCloverVoidUpgrades(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            int transformableItemsLocalIndex = -1;
            // Records the local slot of the list the routine builds from itemAcquisitionOrder; the
            // following matches depend on it.
            if (!c.TryFindNext(out ILCursor[] foundCursors,
                               x => x.MatchLdfld<Inventory>(nameof(Inventory.itemAcquisitionOrder)),
                               x => x.MatchNewobj<List<ItemIndex>>(),
                               x => x.MatchStloc(typeof(List<ItemIndex>), il, out transformableItemsLocalIndex)))
            {
                Log.Error("Failed to find transformable items list local index");
                return;
            }

            if (!c.TryFindNext(out foundCursors,
                               x => x.MatchLdloc(transformableItemsLocalIndex),
                               x => x.MatchCallOrCallvirt(typeof(List<ItemIndex>).GetProperty("Item")!.GetMethod)))
            {
                Log.Error("Failed to find transformable items shuffle patch location");
                return;
            }

            // Right after the indexer call the stack holds the game's randomly picked item; it and
            // the master (argument 0) go to getNextItemToTransform, whose return value takes its
            // place.
            c.Goto(foundCursors[1].Next, MoveType.After);

            c.Emit(OpCodes.Ldarg_0);
            c.EmitDelegate(getNextItemToTransform);

            VariableDefinition transformableItem = il.AddVariable<ItemIndex>();
            // Dup keeps the item on the stack for the original code and saves a copy for the later
            // override call.
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Stloc, transformableItem);

            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt(typeof(List<PickupIndex>).GetMethod(nameof(List<PickupIndex>.Sort), new Type[]{typeof(Comparison<PickupIndex>)}))))
            {
                Log.Error("Failed to find transform item selection location");
                return;
            }

            int availableTransformedItemsLocalIndex = -1;
            // TryFindPrev and TryFindNext do not move the cursor, so both search from the Sort
            // call: backward for the candidate List<PickupIndex> local, forward for the ItemDef
            // local that receives the chosen result.
            if (!c.TryFindPrev(out foundCursors, x => x.MatchLdloc(out availableTransformedItemsLocalIndex) && il.Body.Variables[availableTransformedItemsLocalIndex].VariableType.Is(typeof(List<PickupIndex>))))
            {
                Log.Error("Failed to find available transformed items list local index");
                return;
            }

            int transformedItemDefLocalIndex = -1;
            if (!c.TryFindNext(out foundCursors, x => x.MatchStloc(out transformedItemDefLocalIndex) && il.Body.Variables[transformedItemDefLocalIndex].VariableType.Is(typeof(ItemDef))))
            {
                Log.Error("Failed to find transformed item def local index");
                return;
            }

            ILLabel afterSelectTransformedItemLabel = null;
            // AfterLabel makes branches that targeted the guarding ldloc land on the inserted code
            // instead; the brfalse's own target marks the point just after the game's selection.
            if (!c.TryGotoPrev(MoveType.AfterLabel,
                               x => x.MatchLdloc(availableTransformedItemsLocalIndex),
                               x => x.MatchBrfalse(out afterSelectTransformedItemLabel)))
            {
                Log.Error("Failed to find transformed item select patch location");
                return;
            }

            // On true the inserted call branches past the selection, keeping the ItemDef it wrote
            // through the ref; on false the original guard runs unchanged.
            c.Emit(OpCodes.Ldloc, transformableItem);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloca, transformedItemDefLocalIndex);
            c.EmitDelegate(tryOverrideTransformedItem);
            c.Emit(OpCodes.Brtrue, afterSelectTransformedItemLabel);
        }

        private static bool shouldSeed(CharacterMaster master)
        {
            // Only masters with an inventory and a player controller are seeded; all others keep
            // the game's random behaviour.
            return master && master.inventory && master.playerCharacterMasterController;
        }

        private ItemIndex getNextItemToTransform(ItemIndex itemToTransform, CharacterMaster master)
        {
            // Prefers the take order's next item among those held; if that fails, uses the first
            // held item outside the take order, or the game's pick when there is none. For
            // example, holding [A, B] with only B in the take order and the generator yielding
            // nothing gives A.
            if (shouldSeed(master) && _bloomTransformationProvider is not null)
            {
                if (!_bloomTransformationProvider.TryGetNextItemToTake(master.inventory.itemAcquisitionOrder, out ItemIndex itemTakenInBloomSeeding))
                {
                    itemTakenInBloomSeeding = itemToTransform;
                    foreach (ItemIndex itemIndex in master.inventory.itemAcquisitionOrder)
                    {
                        if (!_bloomTransformationProvider.IsValidItemToTake(itemIndex))
                        {
                            itemTakenInBloomSeeding = itemIndex;
                            break;
                        }
                    }
                }

                itemToTransform = itemTakenInBloomSeeding;
            }

            return itemToTransform;
        }

        private bool tryOverrideTransformedItem(ItemIndex itemToTransform, CharacterMaster master, ref ItemDef transformedItem)
        {
            if (!shouldSeed(master))
            {
                return false;
            }

            if (_bloomTransformationProvider is null)
            {
                return false;
            }

            // Even a failed lookup returns true with ItemIndex.None, so the game's selection is
            // skipped rather than used as a fallback.
            if (!_bloomTransformationProvider.TryGetNextTransformation(itemToTransform, out ItemIndex transformedItemIndex))
            {
                transformedItemIndex = ItemIndex.None;
            }

            transformedItem = ItemCatalog.GetItemDef(transformedItemIndex);
            return true;
        }
    }
}
