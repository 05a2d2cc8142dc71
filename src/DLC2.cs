/*
 * Patches the game so that some DLC2 stages, portals and shrines work in gauntlet, and so that
 * their random outcomes come from seeded per-stage streams. OnEnable starts asynchronous edits to
 * loaded assets, and each edit records an undo delegate on _onDisable. OnDisable runs those undo
 * delegates once, clears them and removes the hooks. The GenerateStageRNG hook reseeds the static
 * stageRng and itemRng each stage. The shrine Start hook, the sale-star rolls and chest drops then
 * draw from those streams.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static Mono.Cecil.Cil.Instruction;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace RoRGauntlet;

/**
 * Make DLC2 content work in gauntlet
 *
 * Currently supports:
 * - Colossus
 * - Halcyon shrine
 * - Depth of prayer
 */
public sealed class DLC2 : MonoBehaviour
{
    /// <summary>
    /// Multicast of undo actions added by the async asset edits.
    /// </summary>
    private event Action? _onDisable;
    /// <summary>
    /// Shared by every instance; reseeded per stage from Run.spawnRng and drawn from by shrines and
    /// sale-star rolls.
    /// </summary>
    private static Xoroshiro128Plus stageRng;
    /// <summary>
    /// The generator handed to chests; FixEdgeCase recognises those chests by comparing against
    /// this exact reference.
    /// </summary>
    private static Xoroshiro128Plus itemRng;

    private void OnEnable()
    {
        AddSceneToGroup("RoR2/Base/SceneGroups/sgStage2.asset", "RoR2/DLC2/lemuriantemple/lemuriantemple.asset");
        AddSceneToGroup("RoR2/Base/SceneGroups/sgStage3.asset", "RoR2/DLC2/habitat/habitat.asset");
        AddSceneToGroup("RoR2/Base/SceneGroups/loopSgStage3.asset", "RoR2/DLC2/habitatfall/habitatfall.asset");
        ChangeDestination("RoR2/DLC2/PortalColossus.prefab");
        ReplacePortals("RoR2/DLC2/ShrineHalcyonite.prefab", "RoR2/DLC2/iscColossusPortal.asset");
        Run.onRunStartGlobal += MarkFalseSonComplete;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin += ReplaceItemGenerator;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin += SeedSaleStarRoll;
        On.RoR2.Run.GenerateStageRNG += OnGenerateStageRng;
        On.RoR2.ChestBehavior.BaseItemDrop += FixEdgeCase;
        IL.RoR2.HalcyoniteShrineInteractable.DrainConditionMet += SkipHalcyonRoll;
        IL.RoR2.PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm += GenerateAll;
        On.RoR2.HalcyoniteShrineInteractable.Start += OnHalcyoniteShrineInteractableOnStart;
    }

    private void OnDisable()
    {
        try
        {
            _onDisable?.Invoke();
        }
        catch (Exception e)
        {
            // A throwing undo stops the rest of the multicast, so later edits stay applied.
            Debug.LogError($"Failed to revert gauntlet changes for DLC2, things may be broken until restart: {e}");
        }
        finally
        {
            // Clearing ensures a later enable starts with no stale undo actions.
            _onDisable = null;
        }
        Run.onRunStartGlobal -= MarkFalseSonComplete;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin -= ReplaceItemGenerator;
        IL.RoR2.PurchaseInteraction.OnInteractionBegin -= SeedSaleStarRoll;
        On.RoR2.Run.GenerateStageRNG -= OnGenerateStageRng;
        On.RoR2.ChestBehavior.BaseItemDrop -= FixEdgeCase;
        IL.RoR2.HalcyoniteShrineInteractable.DrainConditionMet -= SkipHalcyonRoll;
        IL.RoR2.PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm -= GenerateAll;
        On.RoR2.HalcyoniteShrineInteractable.Start -= OnHalcyoniteShrineInteractableOnStart;
    }

    private void OnHalcyoniteShrineInteractableOnStart(On.RoR2.HalcyoniteShrineInteractable.orig_Start orig,
        HalcyoniteShrineInteractable self)
    {
        orig.Invoke(self);
        if (!NetworkServer.active) return; // client will sync rng state
        // Overrides the rng chosen in the original Start with one drawn from the stage stream, so
        // it is fixed per stage.
        self.rng = new Xoroshiro128Plus(stageRng.nextUlong);
    }

    private void OnGenerateStageRng(On.RoR2.Run.orig_GenerateStageRNG orig, Run self)
    {
        orig.Invoke(self);
        // The original runs first so spawnRng is already set up for the new stage.
        stageRng = new Xoroshiro128Plus(self.spawnRng.nextUlong);
        // itemRng is seeded from stageRng, so each stage's item sequence follows from its stage
        // sequence.
        itemRng = new Xoroshiro128Plus(stageRng.nextUlong);
    }

    private void MarkFalseSonComplete(Run instance)
    {
        instance.SetEventFlag("FalseSonBossComplete"); // do superstition + lemuriantemple portal without confronting false son
    }

    private void ReplaceItemGenerator(ILContext context)
    {
        var cursor = new ILCursor(context);
        // Inherit Chest Item RNG, allows chance pierce chests to be more repeatable near moon
        // result is taken from stack, allowing us to insert before the method is called
        // copy the result instead of pulling it off the stack
        var dropCountLocal = new VariableDefinition(context.Import(typeof(int)));
        cursor.GotoNext(MoveType.Before, i => i.MatchStfld<ChestBehavior>("dropCount"));
        context.Method.Body.Variables.Add(dropCountLocal);
        // Before stfld dropCount the stack is [chest, count]: storing count leaves [chest], dup
        // gives [chest, chest], the delegate consumes one copy, and reloading count restores
        // [chest, count] for the original store.
        cursor.Emit(OpCodes.Stloc, dropCountLocal);
        cursor.Emit(OpCodes.Dup); // this shadow chest
        // Every chest patched here shares the single itemRng object.
        cursor.EmitDelegate<Action<ChestBehavior>>(chest => { chest.rng = itemRng; });
        cursor.Emit(OpCodes.Ldloc, dropCountLocal);
    }

    private void SeedSaleStarRoll(ILContext context)
    {
        var cursor = new ILCursor(context);
        var saleStarRngLocal = new VariableDefinition(context.Import(typeof(Xoroshiro128Plus)));
        cursor.GotoNext(MoveType.After, i => i.MatchLdfld<PurchaseInteraction>("saleStarCompatible"));
        // The flag is duplicated so the original branch still receives it after the delegate
        // consumes one copy.
        cursor.Emit(OpCodes.Dup);
        cursor.EmitDelegate<Func<bool, Xoroshiro128Plus>>(compatible =>
            compatible ? new Xoroshiro128Plus(stageRng.nextUlong) : new Xoroshiro128Plus(0));
        context.Method.Body.Variables.Add(saleStarRngLocal);
        cursor.Emit(OpCodes.Stloc, saleStarRngLocal);

        // The lambda is never run; it only yields the MethodInfo used to match the call.
        var method = SymbolExtensions.GetMethodInfo(() =>
            Util.CheckRoll(0f, null)); // type doesn't matter, just feed it something else if changed for some reason
        while (cursor.TryGotoNext(i => i.MatchCall(method)))
        {
            cursor.Remove();
            // The two arguments already pushed for Util.CheckRoll stay on the stack, and the
            // stored generator is appended as the third argument for DLC2.CheckRoll.
            cursor.Emit(OpCodes.Ldloc, saleStarRngLocal);
            cursor.Emit(OpCodes.Call, GetType().GetMethod(nameof(CheckRoll)));
        }
    }

    private void FixEdgeCase(On.RoR2.ChestBehavior.orig_BaseItemDrop orig, ChestBehavior self)
    {
        // Chests whose rng isn't the shared itemRng keep their normal behaviour.
        if (self.rng != itemRng)
        {
            orig.Invoke(self);
            return;
        }

        // The chest rolls on a copy starting at itemRng's current state, so the original's draws
        // don't move itemRng; with dropCount 3 the loop then advances itemRng twice.
        self.rng = new Xoroshiro128Plus(itemRng);
        orig.Invoke(self); // replaces rng with its copy

        // advance the item RNG by 1 per drop other than drop 1
        for (var i = 1; i < self.dropCount; i++) itemRng.Next();
    }

    private void SkipHalcyonRoll(ILContext context)
    {
        // generate immediately on spawn so users can plan routes
        // not ideal, but better than not being able to plan
        var cursor = new ILCursor(context);
        // The field is private, so it is found by reflection.
        var field = typeof(HalcyoniteShrineInteractable).GetField("rng", BindingFlags.NonPublic | BindingFlags.Instance);
        while (cursor.TryGotoNext(i => i.MatchStfld(field)))
        {
            // At each store to rng the stack is [this, newRng]: pop leaves [this], and pushing
            // this.rng makes the store write the field back to itself, keeping the rng set in
            // Start.
            cursor.Emit(OpCodes.Pop);
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.Emit(OpCodes.Ldfld, field);
            // Steps past the stfld so the next search doesn't match it again.
            cursor.Index++;
        }
        cursor = new ILCursor(context);
        var treasureField = typeof(Run).GetField("treasureRng");
        while (cursor.TryGotoNext(i => i.MatchLdfld(treasureField))) // seed the stage RNG, doesn't matter
        {
            // Swapping the loaded treasureRng for a fresh seed-0 generator means draws here come
            // from a throwaway generator and not the run's treasureRng.
            cursor.Index++; // after ldfld
            cursor.Emit(OpCodes.Pop);
            cursor.EmitDelegate<Func<Xoroshiro128Plus>>(() => new Xoroshiro128Plus(0));
        }
    }

    private void GenerateAll(ILContext context)
    {
        // Found by name; if it is missing, the patch is skipped with an error.
        var numOptionsParameter = context.Method.Parameters.FirstOrDefault(p => p.Name == "numOptions");
        if (numOptionsParameter == null)
        {
            Log.Error("Failed to find numOptions parameter");
            return;
        }
        
        ILCursor c = new ILCursor(context);
        while(c.TryGotoNext(i => i.MatchCallOrCallvirt<PickupDropTable>("GenerateDistinctPickups")))
        {
            // The clone searches backwards from each GenerateDistinctPickups call for the nearest
            // load of numOptions.
            ILCursor cClone = c.Clone();
            if(cClone.TryGotoPrev(MoveType.After,
                x => x.MatchLdarg(numOptionsParameter.Index)
                ))
            {
                // Inserted right after the load, this raises the count to at least 5: 3 becomes 5
                // and 8 stays 8.
                cClone.EmitDelegate((int numOptions) => {
                    return Math.Max(5, numOptions);
                });
            }
            // Makes the next search skip the call just matched.
            c.SearchTarget = SearchTarget.Next;
        }
    }
    
    private async void AddSceneToGroup(string collection, string stage)
    {
        var group = Addressables.LoadAssetAsync<SceneCollection>(collection);
        var final = Addressables.LoadAssetAsync<SceneDef>(stage);
        await group.Task;
        await final.Task;
        // If the component was disabled before the loads finished, nothing is changed, so no undo
        // is needed.
        if (!isActiveAndEnabled) return;
        var original = group.Result._sceneEntries;
        HG.ArrayUtils.ArrayAppend(ref group.Result._sceneEntries, new SceneCollection.SceneEntry { sceneDef = final.Result });
        // The undo puts back the array reference captured before the append.
        _onDisable += () => { group.Result._sceneEntries = original; };
    }

    private async void ChangeDestination(string portal)
    {
        var prefab = Addressables.LoadAssetAsync<GameObject>(portal);
        await prefab.Task;
        if (!isActiveAndEnabled) return;
        var controller = prefab.Result.GetComponent<SceneExitController>();
        var useRunNextStageScene = controller.useRunNextStageScene;
        var isAlternatePath = controller.isAlternatePath;
        // The portal now goes to the run's next-stage scene and isn't treated as an alternate
        // path; the previous values are captured for the undo.
        controller.useRunNextStageScene = true;
        controller.isAlternatePath = false;
        _onDisable += () =>
        {
            controller.useRunNextStageScene = useRunNextStageScene;
            controller.isAlternatePath = isAlternatePath;
        };
    }

    private async void ReplacePortals(string parent, string replacement)
    {
        var prefab = Addressables.LoadAssetAsync<GameObject>(parent);
        var card = Addressables.LoadAssetAsync<InteractableSpawnCard>(replacement);
        await prefab.Task;
        await card.Task;
        if (!isActiveAndEnabled) return;
        // Each PortalSpawner on the shrine prefab is turned into a storm portal, with its old
        // values captured for its own undo.
        foreach (var portal in prefab.Result.GetComponents<PortalSpawner>())
        {
            var msg = portal.spawnMessageToken;
            portal.spawnMessageToken = "PORTAL_STORM_OPEN";
            var preview = portal.spawnPreviewMessageToken;
            portal.spawnPreviewMessageToken = "PORTAL_STORM_WILL_OPEN";
            var spawn = portal.portalSpawnCard;
            portal.portalSpawnCard = card.Result;
            var child = portal.previewChildName;
            portal.previewChildName = "StormPortalIndicator";
            var invalid = portal.invalidStages;
            // An empty invalid-stage list lets the portal spawn on any stage.
            portal.invalidStages = Array.Empty<string>();
            _onDisable += () => // undo the above
            {
                portal.spawnMessageToken = msg;
                portal.spawnPreviewMessageToken = preview;
                portal.portalSpawnCard = spawn;
                portal.previewChildName = child;
                portal.invalidStages = invalid;
            };
        }
    }

    /**
     * copy of CheckRoll but uses underlying seed for roll
     *
     * actually what is here is a copy of private CheckRollForLuck method, but we will rename it to try to limit confusion
     */
    public static bool CheckRoll(float percent, CharacterMaster master, Xoroshiro128Plus generator)
    {
        // The bounds return without drawing from the generator, so certain rolls don't advance it.
        if (percent >= 100f) return true;
        if (percent <= 0f) return false;

        // One draw in [0, 1) scaled to a 0–100 roll, e.g. 0.25 gives 25.
        var roll = generator.nextNormalizedFloat * 100f;
        return CheckForLuck(percent, master, roll);
    }

    /**
     * Luck code - copied from RoR2 codebase
     * private, can't refer to it directly so we give it its own name here
     * returns true or false
     */
    public static bool CheckForLuck(float percent, CharacterMaster master, float roll)
    {
        // This function determines the probability of something triggering based on a base percent chance
        // and the master.luck attribute

        var masterLuckUnrounded = !master ? 0f : Mathf.Ceil(master.luck);
        var chance = percent / 100f;

        // Positive luck gives the chance of any of 1+luck tries succeeding: 30% with luck 1
        // becomes 1 − 0.7² = 51%; luck −1 gives 0.3² = 9%.
        if (masterLuckUnrounded > 0)
            chance = 1f - Mathf.Pow(1f - chance, 1f + masterLuckUnrounded);
        else if (masterLuckUnrounded < 0) chance = Mathf.Pow(chance, 1f - masterLuckUnrounded);

        var success = roll < chance * 100f;
        // Marks a success that the base percent alone wouldn't have given: percent 30, luck 1 and
        // roll 40 succeed (40 < 51) and count as lucky.
        var wasLucky = roll >= percent;
        if (success && wasLucky)
        {
            var bodyObject = master.GetBodyObject();
            if (bodyObject && bodyObject.TryGetComponent<CharacterBody>(out var component)) component.wasLucky = true;
        }

        return success;
    }
}
