/*
 * Hooks the game's run, stage and interactable code so that stage choice and several random
 * rewards come from generators derived from the run seed rather than from shared or global random
 * state. OnEnable registers every hook and OnDisable removes the same set. StartRun applies the
 * loadout seed and builds the per-run generators, and GenerateStage renews requestRng on each
 * stage. The IL hooks splice delegates into the game's methods that swap in those generators when
 * the owning object's name matches a prefix. AdvanceStage routes stages outside the numbered order
 * through GenerateHiddenRealm, which reseeds from the scene name and then restores the run's stage
 * generator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using RoR2;
using Mono.Cecil.Cil;
using RoR2.Stats;
using UnityEngine;
using Object = System.Object;

namespace RoRGauntlet
{
    /// <summary>
    /// Stage RNG will always be the same regardless of other RNG, to ensure everyone in a race
    /// will receive the same granted samples.
    /// </summary>
    public sealed class StageRNG : MonoBehaviour
    {
        /// <summary>
        /// Per-run generators read by the hooks below; they start from a constant seed until
        /// StartRun replaces them.
        /// </summary>
        private Xoroshiro128Plus lockboxRng = new Xoroshiro128Plus(0ul);
        private Xoroshiro128Plus voidboxRng = new Xoroshiro128Plus(0ul);
        private Xoroshiro128Plus tomeRng = new Xoroshiro128Plus(0ul);
        
        private Xoroshiro128Plus stageRng = new Xoroshiro128Plus(0ul);
        /// <summary>
        /// requestRng is rebuilt on every stage by GenerateStage; stageRng is captured from the run
        /// in StartRun.
        /// </summary>
        private Xoroshiro128Plus requestRng = new Xoroshiro128Plus(0ul);

        /// <summary>
        /// Hooks exist only while this component is enabled; every += here needs a matching -= in
        /// OnDisable, or a hook would outlive the component or be applied twice on re-enable.
        /// </summary>
        void OnEnable()
        {
            On.RoR2.Run.PickNextStageScene += PickStage;
            On.RoR2.Run.Start += StartRun;
            IL.RoR2.Run.AdvanceStage += AdvanceStage;
            
            On.RoR2.Run.GenerateStageRNG += GenerateStage;
            
            IL.RoR2.ChestBehavior.Start += SeedLockBox; 
            IL.RoR2.OptionChestBehavior.Start += SeedVoidBox;
            
            // Enigma
            On.RoR2.Artifacts.EnigmaArtifactManager.GetRandomEquipment += RandomizeEquipment;
            // PurchaseInteraction.Awake receives three IL hooks (boxes, shipping request, vending
            // machine), and each one searches the method from its start for the same pattern.
            IL.RoR2.PurchaseInteraction.Awake += SeedBoxes;
            
            IL.RoR2.GlobalEventManager.OnCharacterDeath += SeedTome;
            
            IL.RoR2.MultiShopController.Awake += SeedShippingRequest;
            IL.RoR2.ShopTerminalBehavior.Start += SeedShippingRequest;
            IL.RoR2.PurchaseInteraction.Awake += SeedShippingRequest;
            
            IL.RoR2.BossGroup.DropRewards += SetTpAndShrineDropLocationSeed; 
            IL.RoR2.HalcyoniteShrineInteractable.DropRewards += SetTpAndShrineDropLocationSeed;
            
            IL.RoR2.PurchaseInteraction.Awake += SeedVendingMachine;
            
            // Eulogy Zero variants, seed pickups and equipment
            On.RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus += SeedEulogyIndex;
            On.RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacementUniqueArray += SeedEulogyArray;
            On.RoR2.Artifacts.EnigmaArtifactManager.TriggerEnigmaServer += ActivateEquipment;
        }

        void OnDisable()
        {
            On.RoR2.Run.PickNextStageScene -= PickStage;
            On.RoR2.Run.Start -= StartRun;
            IL.RoR2.Run.AdvanceStage -= AdvanceStage;
            
            On.RoR2.Run.GenerateStageRNG -= GenerateStage; 
            
            IL.RoR2.ChestBehavior.Start -= SeedLockBox;
            IL.RoR2.OptionChestBehavior.Start -= SeedVoidBox;
            
            // Enigma
            IL.RoR2.PurchaseInteraction.Awake -= SeedBoxes;
            On.RoR2.Artifacts.EnigmaArtifactManager.GetRandomEquipment -= RandomizeEquipment;
            
            IL.RoR2.GlobalEventManager.OnCharacterDeath -= SeedTome;
            
            IL.RoR2.MultiShopController.Awake -= SeedShippingRequest;
            IL.RoR2.ShopTerminalBehavior.Start -= SeedShippingRequest;
            IL.RoR2.PurchaseInteraction.Awake -= SeedShippingRequest;
            
            IL.RoR2.BossGroup.DropRewards -= SetTpAndShrineDropLocationSeed; 
            IL.RoR2.HalcyoniteShrineInteractable.DropRewards -= SetTpAndShrineDropLocationSeed; 
            
            IL.RoR2.PurchaseInteraction.Awake -= SeedVendingMachine;
            
            // Eulogy Zero variants, seed pickups and equipment
            On.RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus -= SeedEulogyIndex;
            On.RoR2.Items.RandomlyLunarUtils.CheckForLunarReplacementUniqueArray -= SeedEulogyArray;
            On.RoR2.Artifacts.EnigmaArtifactManager.TriggerEnigmaServer -= ActivateEquipment;

        }

        /// <summary>
        /// Replaces the run's call to GenerateStageRNG with a delegate that decides, per
        /// destination scene, how stage RNG is produced.
        /// </summary>
        private void AdvanceStage(ILContext context)
        {
            var c = new ILCursor(context);
            c.GotoNext(
                x => x.MatchCallOrCallvirt<Run>("GenerateStageRNG")
            );
            // The Run instance the removed call would have used stays on the stack and becomes the
            // delegate's first argument; Ldarg_1 adds the destination SceneDef as the second.
            c.Remove();
            c.Emit(OpCodes.Ldarg_1);
            c.EmitDelegate<Action<Run, SceneDef>>((instance, scene) =>
            {
                // Scenes with stageOrder 1 to 6 use the normal sequential generation. Any other
                // order, such as 0 or 7, is handled as a hidden realm, so visiting it does not
                // consume the run's stage generator.
                if (scene.stageOrder > 0 && scene.stageOrder <= 6)
                {
                    instance.GenerateStageRNG();
                }
                else
                {
                    GenerateHiddenRealm(instance, scene.baseSceneName);
                }
            });
        }

        /// <summary>
        /// Builds a temporary generator from the run seed XOR a hash of the scene name. The same
        /// realm therefore gets the same stage RNG in every run with that seed, however many
        /// numbered stages came before.
        /// </summary>
        internal static void GenerateHiddenRealm(Run instance, string stage)
        {
            var orig = instance.stageRngGenerator;
            var seed = instance.seed ^ Hash128.Compute(stage).u64_0;
            instance.stageRngGenerator = new Xoroshiro128Plus(seed);
            
            // visitedHiddenStages is shared across players, so the generator is advanced to the
            // highest visit count among them. With counts 2 and 3, the first player's loop
            // advances it twice and the second player's once more, three in all, so repeat visits
            // draw different values.
            ulong visitedHiddenStages = 0;
            foreach (PlayerStatsComponent player in PlayerStatsComponent.instancesList)
            {
                for (var visited = player.currentStats.GetStatValueULong(PerStageStatDef.totalTimesVisited.FindStatDef(stage));
                     visited > visitedHiddenStages; visitedHiddenStages++)
                {
                    instance.stageRngGenerator.Next();
                }
            }
            
            // GenerateStageRNG reads the temporary stageRngGenerator; restoring the original
            // afterwards leaves the numbered-stage sequence untouched.
            instance.GenerateStageRNG();
            
            instance.stageRngGenerator = orig;
        }
        
        /// <summary>
        /// Idea from risk_of_options.
        ///
        /// Ideally there would be better hooks for things like this, but lets hope that future RoR2
        /// updates don't violate this IL code
        /// </summary>
        private void SetSeed(ILContext context, string identifier, Func<Xoroshiro128Plus> hook)
        {
            var nextUlong = typeof(Xoroshiro128Plus).GetProperty("nextUlong");
            var name = $"`{context.Method.Name.Split('.').Last()}`";
            var c = new ILCursor(context);
            // Matches the point where the hooked method reads nextUlong from a generator and feeds
            // it to a new Xoroshiro128Plus; the cursor lands before the getter call, with that
            // generator on the stack.
            if (c.TryGotoNext(i => i.MatchCallOrCallvirt(nextUlong.GetMethod), 
                    i => i.MatchNewobj<Xoroshiro128Plus>()))
            {
                // Pushes the hooked component. When its GameObject name starts with identifier,
                // the delegate returns hook() instead of the original generator, so the new
                // generator's seed is taken from the replacement; other objects keep their own.
                // Only the first match in the method is changed.
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<Xoroshiro128Plus, Component, Xoroshiro128Plus>>((orig, obj) => 
                    obj.name.StartsWith(identifier) ? hook() : orig
                );
            }
            else
            {
                Log.Error($"Unable to apply IL hook to {name}."); 
            }
        }
       
        private void SeedLockBox(ILContext context) => SetSeed(context, "Lockbox", () => lockboxRng);
        private void SeedVoidBox(ILContext context) => SetSeed(context, "LockboxVoid", () => voidboxRng);
        /// <summary>
        /// PurchaseInteraction.Awake serves both kinds of box, so both prefixes are applied to it.
        /// </summary>
        private void SeedBoxes(ILContext context)
        {
            SeedLockBox(context);
            SeedVoidBox(context);
        }

        /// <summary>
        /// Seeded on the inject method to avoid collapsing rng.next calls.
        ///
        /// On inject, we remove the local variable and emit our own criteria for granting gold using
        /// the seeded RNG
        /// </summary>
        private void SeedTome(ILContext context)
        {
            var c = new ILCursor(context);
            if (c.TryGotoNext(
                    i => i.MatchBrfalse(out _),
                    i => i.MatchLdstr("Prefabs/NetworkedObjects/BonusMoneyPack"))
            )
            {
                // The cursor sits before brfalse, whose operand is the game's own chance result.
                // That value is popped and replaced by the delegate's bool, so the same branch
                // still skips the money pack on false.
                c.Emit(OpCodes.Pop);
                // Argument 1 of OnCharacterDeath is the DamageReport the delegate needs.
                c.Emit(OpCodes.Ldarg_1);
                c.EmitDelegate<Func<DamageReport, bool>> (report =>
                    {
                        // A death whose proc chain already carries BonusGoldOnDeath passes without
                        // drawing from tomeRng, so such kills don't shift the sequence.
                        if (report.damageInfo.procChainMask.HasProc(ProcType.BonusGoldOnDeath))
                        {
                            return true;
                        }
                        var attacker = report.attackerMaster;
                        // Four per effective item: three items give a chance of 12, which is
                        // passed to DLC2.CheckRoll with the attacker and tomeRng.
                        var chance = attacker.inventory
                            .GetItemCountEffective(RoR2Content.Items.BonusGoldPackOnKill) * 4;
                        return DLC2.CheckRoll(chance, attacker, tomeRng);
                    }
                );
            }
            else
            {
                Log.Error("Unable to seed Ghor's Tome.");
            }
        }

        /// <summary>
        /// Same prefix swap for objects named FreeChest, applied to multishop, shop terminal and
        /// purchase Awake; GenerateStage renews requestRng each stage.
        /// </summary>
        private void SeedShippingRequest(ILContext context) => SetSeed(context, "FreeChest", () => requestRng);
        
        private void SetTpAndShrineDropLocationSeed(ILContext context)
        {
            ILCursor c = new ILCursor(context);
            // Matches Random.Range(0, 360) in the drop code. Index += 2 steps past the two
            // constants onto the call, which is removed so that the bounds stay on the stack for
            // the delegate.
            if (c.TryGotoNext( 
                    i => i.MatchLdcI4(0),
                    i => i.MatchLdcI4(360),
                    i => i.MatchCall(typeof(UnityEngine.Random), "Range")
                ))
            { 
                c.Index += 2;
                c.Remove();
                c.Emit(OpCodes.Ldarg_0);
                // The hooked method's this is pushed as the third argument. The angle comes from a
                // generator built from the boss group's or shrine's own rng, so it follows the run
                // seed instead of Unity's shared random state.
                c.EmitDelegate<Func<int, int, System.Object, int>>((min, max, self) =>
                {
                    if (self is BossGroup boss)
                    {
                        return new Xoroshiro128Plus(boss.rng).RangeInt(min, max);
                    }
                    
                    if (self is HalcyoniteShrineInteractable shrine)
                    {
                        return new Xoroshiro128Plus(shrine.rng).RangeInt(min, max);
                    }
                    
                    // Any other owner is logged and falls back to Unity's random with the same
                    // bounds.
                    Log.Error($"Unexpected type: {self.GetType()}");
                    return UnityEngine.Random.Range(min, max);
                }); 
            }
            else
            {
                Log.Error("Unable to seed tp/shrine drop locations");
            }
        }
        
        /// <summary>
        /// Every call returns a fresh generator from the same constant seed, so each matching
        /// vending machine starts from identical values, unrelated to the run seed.
        /// </summary>
        private void SeedVendingMachine(ILContext context) =>
            SetSeed(context, "VendingMachine", () => new Xoroshiro128Plus(0ul));
        
        /// <summary>
        /// The next 3 hooks ensure that Eulogy's randomly generated Lunar Item is aligned
        /// between clients
        /// </summary>
        private static UniquePickup SeedEulogyIndex(On.RoR2.Items.RandomlyLunarUtils.orig_CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus orig, UniquePickup pickup,
            Xoroshiro128Plus rng)
        {
            // Passes the original a generator constructed from rng rather than rng itself, so the
            // draws made inside are taken from the new object.
            return orig(pickup, new Xoroshiro128Plus(rng));
        }
        
        private static void SeedEulogyArray(On.RoR2.Items.RandomlyLunarUtils.orig_CheckForLunarReplacementUniqueArray orig, PickupIndex[] array,
            Xoroshiro128Plus rng)
        {
            orig(array, new Xoroshiro128Plus(rng));
        }

        private static EquipmentIndex RandomizeEquipment(On.RoR2.Artifacts.EnigmaArtifactManager.orig_GetRandomEquipment orig, 
            Xoroshiro128Plus rng, int _)
        {
            // The int argument is dropped and 0 is always passed instead.
            return orig(rng, 0);
        }
        
        private static void ActivateEquipment(On.RoR2.Artifacts.EnigmaArtifactManager.orig_TriggerEnigmaServer orig,
            EquipmentSlot slot, EquipmentIndex index, in EquipmentLocation location)
        {
            // Player-controlled bodies draw from serverInitialEquipmentRng and everything else
            // from serverActivationEquipmentRng, which keeps players' rolls apart from other
            // bodies'.
            var rng = RoR2.Artifacts.EnigmaArtifactManager.serverActivationEquipmentRng;
            if (slot.characterBody.isPlayerControlled)
            {
                rng = RoR2.Artifacts.EnigmaArtifactManager.serverInitialEquipmentRng;
            }

            // orig is not called. The equipment is drawn here through GetRandomEquipment, which
            // the hook above also routes, instead of being taken from index, and is then set on
            // the body's inventory.
            index = RoR2.Artifacts.EnigmaArtifactManager.GetRandomEquipment(rng, 0);
            slot.characterBody.inventory.SetEquipmentIndex(index, false);
        }

        private void StartRun(On.RoR2.Run.orig_Start orig, Run self)
        {
            // Without a loadout the run keeps the game's own seed.
            self.seed = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value)?.Seed ?? self.seed;
            // The seed is set before orig, so the run's Start works from the loadout seed.
            orig(self);
            stageRng = self.stageRngGenerator;
            // Built after orig, so runRNG already exists; each generator is derived with a
            // different constant.
            voidboxRng = SaveManager.RNG(self.runRNG, 289);
            lockboxRng = SaveManager.RNG(self.runRNG, 290);
            tomeRng = SaveManager.RNG(self.runRNG, 291);
        }
        
        private void GenerateStage(On.RoR2.Run.orig_GenerateStageRNG orig, Run self)
        {
            orig(self);
            // Runs after the original, so spawnRng belongs to the new stage. One value from it
            // seeds requestRng, which makes shipping request rolls restart on each stage and match
            // across runs with the same seed.
            requestRng = new Xoroshiro128Plus(self.spawnRng.nextUlong);
        }

        private static void PickStage(On.RoR2.Run.orig_PickNextStageScene orig, Run self, WeightedSelection<SceneDef> selection)
        {
            GalmeTor.Loadout loadout = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value);
            Log.Info($"Selecting the next stage for loadout:\n{loadout}");

            // A missing loadout gives an empty list, which leaves no options and so falls back to
            // the game's own selection.
            var stages = loadout?.Stages ?? new List<string>();

            // Keeps, with weight unchanged, only the choices that have positive weight and a scene
            // base name in the loadout's list. With A(1), B(1), C(0) and a list of B and C, only B
            // remains.
            var options = new WeightedSelection<SceneDef>(selection.Count);
            foreach (var opt in selection.choices)
            {
                if (opt.weight > 0)
                {
                    if (stages.Contains(opt.value?.baseSceneName))
                    {
                        options.AddChoice(opt);
                    }
                }
            }

            // If the filter removes everything, the unfiltered selection is used so the run can
            // still advance.
            if (options.Count > 0)
            {
                selection = options;
            }
            else
            {
                Log.Warning("No valid stage found.");
            }
            orig(self, selection);
        }
    }
}
