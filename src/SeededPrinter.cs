/*
 * Changes how item-cost payments choose which items to take, so the choice comes from the payment
 * context's rng in a fixed order. Init finds the method behind an item-tier cost type's payCost
 * delegate once the catalog is ready. While this component is enabled and loading has finished, an
 * ILHook on that method is kept in _detours. The manipulator finds the stretch of code that calls
 * the weighted-selection take-items helper and places a call to tryOverrideTakeItems ahead of it.
 * When that call returns true, the original stretch is skipped.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using RoR2;
using RoRGauntlet.Utilities.Extensions;
using UnityEngine;

namespace RoRGauntlet
{
    public sealed class SeededPrinter : MonoBehaviour
    {
        /// <summary>
        /// Set once by Init. If no item-tier cost type has a payCost method it stays null, and
        /// setHooks then adds no hook.
        /// </summary>
        static MethodInfo? _payCostItemsMethod;

        [SystemInitializer(typeof(CostTypeCatalog))]
        static void Init()
        {
            // Find the underlying method for paying Item Cost. There is no direct reference to this, so we need to get the one item CostType's PayCost delegate and use the underlying method MonoMod uses to generate the detour
            for (int i = 0; i < CostTypeCatalog.costTypeCount; i++)
            {
                CostTypeDef costTypeDef = CostTypeCatalog.GetCostTypeDef((CostTypeIndex)i);
                // Only the first item-tier cost type with a payCost method is used, and the loop
                // stops there.
                if (costTypeDef != null && costTypeDef.itemTier != ItemTier.NoTier && costTypeDef.payCost?.Method != null)
                {
                    _payCostItemsMethod = costTypeDef.payCost.Method;
                    break;
                }
            }

            if (_payCostItemsMethod == null)
            {
                Log.Error("Failed to find PayCostItems method");
            }
        }

        /// <summary>
        /// _detours holds the live hooks and disposes them on deactivation.
        /// </summary>
        readonly List<IDetour> _detours = new List<IDetour>();
        /// <summary>
        /// Records the requested state, so calling setHooks again with the same value does nothing.
        /// </summary>
        bool _hooksActive;

        void OnEnable()
        {
            // Before loading has finished, hooking is put off to onLoad.
            if (RoR2Application.loadFinished)
            {
                setHooks(true);
            }
            else
            {
                RoR2Application.onLoad += onLoad;
            }
        }

        void OnDisable()
        {
            setHooks(false);
            // Unsubscribing here covers a component that is disabled before loading finishes.
            RoR2Application.onLoad -= onLoad;
        }

        void onLoad()
        {
            // The component may have been disabled while it waited. The handler removes itself
            // either way, so it runs at most once per subscription.
            if (isActiveAndEnabled)
            {
                setHooks(true);
            }

            RoR2Application.onLoad -= onLoad;
        }

        void setHooks(bool active)
        {
            if (_hooksActive != active)
            {
                if (active)
                {
                    if (_payCostItemsMethod != null)
                    {
                        _detours.Add(new ILHook(_payCostItemsMethod, PayCostItemsManipulator));
                    }
                }
                else
                {
                    foreach (var detour in _detours)
                    {
                        detour?.Dispose();
                    }

                    _detours.Clear();
                }

                // Flips even when no method was found and no hook was added.
                _hooksActive = active;
            }
        }

        static bool matchTakeItemsFromWeightedSelectionCall(Instruction instruction)
        {
            // Matches calls to a CostTypeCatalog method whose name starts with the
            // Init/TakeItemsFromWeightedSelection prefix, whatever follows it.
            return instruction.MatchCallOrCallvirt(out MethodReference method) && method.DeclaringType.Is(typeof(CostTypeCatalog)) && method.Name.StartsWith("<Init>g__TakeItemsFromWeightedSelection|");
        }

        static void PayCostItemsManipulator(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Find parameters
            var payCostContextParameter = il.Method.Parameters.FirstOrDefault(p => p.ParameterType.Is(typeof(CostTypeDef.PayCostContext)));
            // Parameters are found by type, not by position. If either one is missing, the method
            // is left unpatched.
            if (payCostContextParameter == null)
            {
                Log.Error("Failed to find PayCostContext parameter");
                return;
            }
            var payCostResultsParameter = il.Method.Parameters.FirstOrDefault(p => p.ParameterType.Is(typeof(CostTypeDef.PayCostResults)));
            if (payCostResultsParameter == null)
            {
                Log.Error("Failed to find PayCostResults parameter");
                return;
            }

            // Find container variable we're going to populate with items to take
            VariableDefinition? itemsToTakeContainerLocal = null;
            FieldDefinition? itemsToTakeField = null;
            // Takes the first local whose resolved type has an itemsToTake field of type
            // List<ItemIndex>, and skips types that cannot be resolved. That field is the list the
            // override fills.
            foreach (var variable in il.Body.Variables)
            {
                var typeDef = variable.VariableType.SafeResolve();
                if (typeDef != null && itemsToTakeContainerLocal == null)
                {
                    FieldDefinition field = typeDef.FindField("itemsToTake");
                    if (field != null && field.FieldType.Is(typeof(List<ItemIndex>)))
                    {
                        itemsToTakeContainerLocal = variable;
                        itemsToTakeField = field;
                    }
                }
            }
            if (itemsToTakeContainerLocal == null || itemsToTakeField == null)
            {
                Log.Error("Failed to find itemsToTake container local");
                return;
            }

            // Find where to insert detour
            List<VariableDefinition> itemSelectionVariables = new List<VariableDefinition>();
            Instruction? beginChange = null;
            Instruction? endChange = null;
            // Each pass handles one call to the take-items helper. The nearest load of a
            // WeightedSelection<ItemIndex> local before the call is taken as its selection
            // argument, and these are kept in call order.
            while (c.TryGotoNext(MoveType.Before, matchTakeItemsFromWeightedSelectionCall))
            {
                {
                    int itemSelectionLocalIndex = -1;
                    var seeker = c.Clone();
                    if (seeker.TryGotoPrev(x => x.MatchLdloc(out itemSelectionLocalIndex) && il.Body.Variables[itemSelectionLocalIndex].VariableType.Is(typeof(WeightedSelection<ItemIndex>))))
                    {
                        itemSelectionVariables.Add(il.Body.Variables[itemSelectionLocalIndex]);

                        // Update beginning change location as we find items to take
                        if (beginChange == null || seeker.IsBefore(beginChange))
                        {
                            // Moved whenever the seeker IsBefore it, so it tracks the earliest of
                            // these loads, where the new code goes.
                            beginChange = seeker.Next;
                        }
                    }
                }

                // Update ending change location as we find items to take
                if (endChange == null || c.IsAfter(endChange))
                {
                    // Tracks the last helper call. Everything from beginChange through this call
                    // is what the override can skip.
                    endChange = c.Next;
                }

                // The next search starts past the current call, so the same match is not found
                // again.
                c.SearchTarget = SearchTarget.Next;
            }

            // Verify pattern looks right
            if (itemSelectionVariables.Count < 3)
            {
                Log.Error($"Failed to find all item WeightedSelection variables: {itemSelectionVariables.Count} found, 3 expected");
                return;
            }
            // More than three is only logged, and the patch goes on using the last three found.
            if (itemSelectionVariables.Count > 3)
            {
                Log.Error($"Found too many item WeightedSelection variables: {itemSelectionVariables.Count} found, 3 expected");
            }
            if (beginChange == null)
            {
                Log.Error("Failed to find TakeItems start location");
                return;
            }
            if (endChange == null)
            {
                Log.Error("Failed to find TakeItems end location");
                return;
            }

            // AfterLabel moves any labels on beginChange onto the new code, so a branch into the
            // original stretch passes through the override check first.
            c.Goto(beginChange, MoveType.AfterLabel);
            c.Emit(OpCodes.Ldarg, payCostContextParameter);
            // Kept as the first inserted instruction for the exception-handler adjustment below.
            Instruction? afterPatchInstruction = c.Prev;
            c.Emit(OpCodes.Ldarg, payCostResultsParameter);
            c.Emit(OpCodes.Ldloc, itemsToTakeContainerLocal);
            c.Emit(OpCodes.Ldfld, itemsToTakeField);
            // Loads only the last three selections: with four found, i runs from 1 to 3. They must
            // line up with the priority scrap, scrap and item parameters, which holds only if the
            // helper calls appear in that order.
            for (int i = Mathf.Max(0, itemSelectionVariables.Count - 3); i < itemSelectionVariables.Count; i++)
            {
                c.Emit(OpCodes.Ldloc, itemSelectionVariables[i]);
            }
            c.EmitDelegate(tryOverrideTakeItems);
            var continueSingleInstruction = c.DefineLabel();
            // A true result jumps to the label just after endChange and skips the original
            // stretch. A false result falls through into it unchanged.
            c.Emit(OpCodes.Brtrue, continueSingleInstruction); // Jump past if we've overridden
            c.Goto(endChange, MoveType.After);
            c.MarkLabel(continueSingleInstruction);

            // Update exception handler location after we've inserted instructions
            foreach (var handler in il.Body.ExceptionHandlers)
            {
                // A handler that ended at beginChange would otherwise take in the instructions
                // inserted before it. Moving HandlerEnd to the first of them keeps the handler's
                // range as it was.
                if (handler.HandlerEnd == beginChange)
                {
                    handler.HandlerEnd = afterPatchInstruction;
                }
            }
        }

        static bool tryOverrideTakeItems(CostTypeDef.PayCostContext context,
                                         CostTypeDef.PayCostResults results,
                                         List<ItemIndex> itemsToTake,
                                         WeightedSelection<ItemIndex> priorityScrapSelection,
                                         WeightedSelection<ItemIndex> scrapSelection,
                                         WeightedSelection<ItemIndex> itemSelection)
        {
            // With no Run the original code does the picking. Otherwise this returns true even if
            // fewer than context.cost items were found.
            if (!Run.instance)
            {
                return false;
            }

            // Three values are drawn from context.rng in a fixed order before any picking. Each
            // selection's stream therefore does not depend on how many picks an earlier selection
            // made.
            Xoroshiro128Plus priorityScrapRng = new Xoroshiro128Plus(context.rng.nextUlong);
            Xoroshiro128Plus scrapRng = new Xoroshiro128Plus(context.rng.nextUlong);
            Xoroshiro128Plus itemRng = new Xoroshiro128Plus(context.rng.nextUlong);
            // Lazy and re-evaluated on each use, it yields every item in the cost's tier.
            var availableItems = ItemCatalog.allItemDefs.Where(item => item.tier == context.costTypeDef.itemTier);
            // The three calls share itemsToTake and stop at context.cost, so each later selection
            // only fills what earlier ones left. With cost 3, one priority scrap and two scrap
            // leave nothing for the items call, though its picker rng is still drawn.
            seedWeightedSelection(priorityScrapSelection, priorityScrapRng, availableItems.Where(item => item.ContainsTag(ItemTag.PriorityScrap)));
            seedWeightedSelection(scrapSelection, scrapRng, availableItems.Where(item => item.ContainsTag(ItemTag.Scrap)));
            seedWeightedSelection(itemSelection, itemRng, availableItems);

            return true;

            void seedWeightedSelection(WeightedSelection<ItemIndex> items, Xoroshiro128Plus rng, IEnumerable<ItemDef> availableItems)
            {
                // Weights are truncated to int and become stack counts, so a weight of 2.0 gives a
                // count of 2.
                var weightedPairArray = new GenericCountPair<ItemIndex>[items.Count];
                for (int i = 0; i < items.Count; i++)
                {
                    var choice = items.GetChoice(i);
                    var weight = (int)choice.weight;
                    weightedPairArray[i] = new GenericCountPair<ItemIndex>(choice.value, weight);
                }

                var pickerRng = new Xoroshiro128Plus(rng.nextUlong);
                var stackSelector = new StackItemPicker<ItemIndex>(availableItems.Select(item => item.itemIndex).ToList(), weightedPairArray, pickerRng);

                while (itemsToTake.Count < context.cost)
                {
                    // The avoided item is never picked. When the picker has nothing left, this
                    // selection stops adding.
                    if (!stackSelector.TryTakeNext(i => i != context.avoidedItemIndex, out ItemIndex item))
                    {
                        break;
                    }

                    // The picked item's weight drops by one and its choice is removed at zero, so
                    // weight 1 becomes 0 and is removed. An item not found in the selection is
                    // still added to itemsToTake.
                    int index = items.FindChoiceIndex(item);
                    if (index != -1)
                    {
                        int weight = (int)items.GetChoice(index).weight;
                        weight--;
                        if (weight <= 0)
                        {
                            items.RemoveChoice(index);
                        }
                        else
                        {
                            items.ModifyChoiceWeight(index, weight);
                        }
                    }
                    itemsToTake.Add(item);
                }
            }
        }
    }
}
