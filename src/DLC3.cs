/*
 * Makes many of the game's DLC3 random draws depend on the run seed, and reshapes DLC3 progression
 * around a config switch. The draws covered are salvage, junk drone drops, tinker projectile
 * debuffs, temporary item rolls, tinker rerolls and Solus heart boss rewards, each using
 * generators derived from the run seed. A static Init runs once the scene catalog is ready; it
 * caches two scene indices and a temporary-item validator. The component attaches On and IL hooks
 * in OnEnable and detaches them in OnDisable. At run start, onRunPostStartGlobal derives every
 * per-run generator and provider from one seeded stream, and each stage start rebuilds the Drifter
 * projectile generator and sets up the access codes and the Solus web scene. Hooks reach this
 * state through the static _instance, and most of them fall back to the game's own behavior when
 * there is no instance or no generator yet. Nested components lock the teleporter, make offering
 * bodies intangible and gate the eye portal on MasterCore recipes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using HG;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using R2API;
using RoR2;
using RoR2.Artifacts;
using RoR2.Navigation;
using RoR2.Projectile;
using RoR2.Skills;
using RoR2.UI;
using RoRGauntlet.Utilities.Extensions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace RoRGauntlet
{
    /// <summary>
    /// Single tracked component holding the per-run seeded state. Hooks are static-free instance
    /// methods or static local functions that read the state through _instance, so only the
    /// instance assigned in OnEnable is ever consulted.
    /// </summary>
    public sealed class DLC3 : MonoBehaviour
    {
        /// <summary>
        /// Decides whether a pickup may result from a temporary item roll. Init sets it once: to
        /// the game's own check when that can be bound, otherwise to the local fallback.
        /// </summary>
        private static Func<PickupIndex, bool> _pickupIsValidTempItemFunc;

        /// <summary>
        /// These stay Invalid if the lookup in Init fails. onStageStartGlobal returns early on
        /// Invalid, so in that case the Solus web setup never runs.
        /// </summary>
        private static SceneIndex _solusWebSceneIndex = SceneIndex.Invalid;
        private static SceneIndex _computationalExchangeSceneIndex = SceneIndex.Invalid;

        [SystemInitializer(typeof(SceneCatalog))]
        private static void Init()
        {
            _solusWebSceneIndex = SceneCatalog.FindSceneIndex("solusweb");
            if (_solusWebSceneIndex == SceneIndex.Invalid)
                Log.Error("Failed to find solus web scene index");

            _computationalExchangeSceneIndex = SceneCatalog.FindSceneIndex("computationalexchange");
            if (_computationalExchangeSceneIndex == SceneIndex.Invalid)
                Log.Error("Failed to find computational exchange scene index");

            // Searches Util's non-public static methods for one whose name starts with this prefix
            // and whose signature is bool(PickupIndex). FirstOrDefault yields null when nothing
            // matches.
            MethodInfo pickupIsNonBlacklistedItemFunc = typeof(Util).GetMethods(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(m => m.Name.StartsWith("<RollTemporaryItemFromItemIndex>g__PickupIsNonBlacklistedItem|") && m.ReturnType == typeof(bool) && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(PickupIndex));
            // Fallback validator. It rejects a pickup with no pickup def or no item def. Otherwise
            // it accepts only items that carry tag 31 and lack tag 32, Scrap and WorldUnique.
            bool pickupIsValidTempItemFallback(PickupIndex pickupIndex)
            {
                PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
                if (pickupDef == null)
                    return false;
                
                ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
                if (!itemDef)
                    return false;

                return itemDef.DoesNotContainTag((ItemTag)32) && itemDef.DoesNotContainTag(ItemTag.Scrap) && itemDef.DoesNotContainTag(ItemTag.WorldUnique) && itemDef.ContainsTag((ItemTag)31);
            }

            if (pickupIsNonBlacklistedItemFunc != null)
            {
                try
                {
                    // CreateDelegate throws if the method cannot bind to this delegate type. The
                    // error is logged and the field stays null, so the fallback below takes over.
                    _pickupIsValidTempItemFunc = pickupIsNonBlacklistedItemFunc.CreateDelegate<Func<PickupIndex, bool>>();
                }
                catch (Exception e)
                {
                    Log.Error_NoCallerPrefix(e);
                }
            }
            else
            {
                Log.Error("Failed to find PickupIsNonBlacklistedItem local function");
            }

            // Whichever step failed above, the validator is never left null once Init finishes.
            if (_pickupIsValidTempItemFunc == null)
            {
                Log.Warning("Failed to get temporary pickup validator method, using fallback");
                _pickupIsValidTempItemFunc = pickupIsValidTempItemFallback;
            }
        }

        /// <summary>
        /// Reads the config entry on every access instead of caching it, so each check sees the
        /// current value.
        /// </summary>
        public static bool UseDLC3Path
        {
            get
            {
                return Main.UseDLC3Path.Value;
            }
        }

        private static DLC3 _instance;
        public static DLC3 Instance { get { return _instance; } }

        /// <summary>
        /// Generators and providers seeded in onRunPostStartGlobal; the projectile generator is
        /// seeded in onStageStartGlobal instead. All are null before the first run starts, and the
        /// hooks test for that before using them.
        /// </summary>
        Xoroshiro128Plus _drifterItemRng;
        Xoroshiro128Plus _drifterProjectileRng;
        Xoroshiro128Plus _drifterTinkerRngGenerator;
        Xoroshiro128Plus _junkDroneRng;
        Xoroshiro128Plus _solusHeartBossRngGenerator;
        OrderedPickupTransmutationProvider _temporaryItemRollTransmutationProvider;
        /// <summary>
        /// Reroll providers keyed by SeededTinkerRerollController.RngId. Each is created on the
        /// first reroll for its id and the whole map is cleared at each run start.
        /// </summary>
        readonly Dictionary<int, OrderedDropTableTransmutationProvider> _interactableTinkerRerollProviders = new Dictionary<int, OrderedDropTableTransmutationProvider>();
        /// <summary>
        /// Base of the per-interactable reroll seeds; for example, a controller with RngId 7 gets
        /// the seed base + 7.
        /// </summary>
        ulong _tinkerInteractableBaseRerollSeed;
        OrderedPickupTransmutationProvider _pickupPickerTinkerRerollProvider;
        SolusHeartOfferingBodyController _solusHeartOfferingBodyPrefabController;

        /// <summary>
        /// Every hook attached here has a matching detach in OnDisable, so disabling the component
        /// restores the game's behavior. Keep the two lists in step when adding a hook.
        /// </summary>
        void OnEnable()
        {
            SingletonHelper.Assign(ref _instance, this);

            RunHooks.OnRunPostStartGlobal += onRunPostStartGlobal;
            Stage.onStageStartGlobal += onStageStartGlobal;

            On.RoR2.SolusFight.TriggerServer += SolusFight_TriggerServer;
            On.RoR2.SolusFight.TriggerSirensCallPortal += SolusFight_TriggerSirensCallPortal;
            IL.EntityStates.Drifter.Salvage.OnEnter += Salvage_OnEnter;
            On.RoR2.DrifterCleanupController.InitRng += DrifterCleanupController_InitRng;
            IL.EntityStates.Drone.DroneJunk.Surprise.DropTempItemServer += Surprise_DropTempItemServer;
            IL.RoR2.Projectile.TinkerProjectile.ManageMonster += TinkerProjectile_ManageMonster;
            On.RoR2.BossGroup.Awake += BossGroup_Awake;
            On.RoR2.Util.RollTemporaryItemFromItemIndex += Util_RollTemporaryItemFromItemIndex;
            IL.RoR2.ShopTerminalBehavior.RerollPickup += SeededTinkerRerollInteractablePatch;
            IL.RoR2.PickupDistributorBehavior.RerollPickup += SeededTinkerRerollInteractablePatch;
            IL.RoR2.PickupPickerController.RerollCurrentOptions += PickupPickerController_RerollCurrentOptions;
            On.RoR2.CraftingController.CanTakePickupAfterUseByIngredientSlots += CraftingController_CanTakePickupAfterUseByIngredientSlots;
            IL.RoR2.AccessCodesMissionController.OnStartServer += AccessCodesMissionController_OnStartServer;
            IL.RoR2.BossGroup.DropRewards += BossGroup_DropRewards;

            // Loads the offering body prefab synchronously and adds the intangibility controller
            // to the prefab asset itself, so every body spawned from it afterwards carries the
            // controller.
            GameObject solusHeartBodyPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/SolusHeart/SolusHeartBody_Offering.prefab").WaitForCompletion();
            if (solusHeartBodyPrefab)
            {
                _solusHeartOfferingBodyPrefabController = solusHeartBodyPrefab.EnsureComponent<SolusHeartOfferingBodyController>();
            }
        }

        void OnDisable()
        {
            RunHooks.OnRunPostStartGlobal -= onRunPostStartGlobal;
            Stage.onStageStartGlobal -= onStageStartGlobal;

            On.RoR2.SolusFight.TriggerServer -= SolusFight_TriggerServer;
            On.RoR2.SolusFight.TriggerSirensCallPortal -= SolusFight_TriggerSirensCallPortal;
            IL.EntityStates.Drifter.Salvage.OnEnter -= Salvage_OnEnter;
            On.RoR2.DrifterCleanupController.InitRng -= DrifterCleanupController_InitRng;
            IL.EntityStates.Drone.DroneJunk.Surprise.DropTempItemServer -= Surprise_DropTempItemServer;
            IL.RoR2.Projectile.TinkerProjectile.ManageMonster -= TinkerProjectile_ManageMonster;
            On.RoR2.BossGroup.Awake -= BossGroup_Awake;
            On.RoR2.Util.RollTemporaryItemFromItemIndex -= Util_RollTemporaryItemFromItemIndex;
            IL.RoR2.ShopTerminalBehavior.RerollPickup -= SeededTinkerRerollInteractablePatch;
            IL.RoR2.PickupDistributorBehavior.RerollPickup -= SeededTinkerRerollInteractablePatch;
            IL.RoR2.PickupPickerController.RerollCurrentOptions -= PickupPickerController_RerollCurrentOptions;
            On.RoR2.CraftingController.CanTakePickupAfterUseByIngredientSlots -= CraftingController_CanTakePickupAfterUseByIngredientSlots;
            IL.RoR2.AccessCodesMissionController.OnStartServer -= AccessCodesMissionController_OnStartServer;
            IL.RoR2.BossGroup.DropRewards -= BossGroup_DropRewards;

            // The controller lives on the prefab asset rather than on this object, so it has to be
            // destroyed explicitly. After that, new offering bodies spawn without it.
            if (_solusHeartOfferingBodyPrefabController)
            {
                Destroy(_solusHeartOfferingBodyPrefabController);
                _solusHeartOfferingBodyPrefabController = null;
            }

            SingletonHelper.Unassign(ref _instance, this);
        }

        /// <summary>
        /// Each call draws one ulong from the tinker generator and seeds a fresh generator with it.
        /// Projectiles therefore get distinct streams that are reproducible in call order. Returns
        /// null before a run has started.
        /// </summary>
        public Xoroshiro128Plus GetNextTinkerProjectileRng()
        {
            if (_drifterTinkerRngGenerator == null)
                return null;

            return new Xoroshiro128Plus(_drifterTinkerRngGenerator.nextUlong);
        }

        void onRunPostStartGlobal(Run run)
        {
            // Ignores the source pickup and checks only the target. With no validator, every
            // target is allowed.
            bool allowTransmuteTemporaryItem(PickupIndex from, PickupIndex to)
            {
                return _pickupIsValidTempItemFunc == null || _pickupIsValidTempItemFunc(to);
            }

            // Every per-run stream comes from one generator seeded with the run seed XOR a fixed
            // constant. The nextUlong values are consumed in exactly this order, so inserting or
            // reordering a line changes the seed of every stream after it.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(run.seed ^ 2938565493806ul);
            _drifterItemRng = SaveManager.RNG(rng.nextUlong);
            _junkDroneRng = SaveManager.RNG(rng.nextUlong);
            _drifterTinkerRngGenerator = SaveManager.RNG(rng.nextUlong);
            _solusHeartBossRngGenerator = SaveManager.RNG(rng.nextUlong);
            _temporaryItemRollTransmutationProvider = new OrderedPickupTransmutationProvider(rng.nextUlong, allowTransmuteTemporaryItem);
            _tinkerInteractableBaseRerollSeed = rng.nextUlong;
            // Drops the previous run's providers, so each RngId gets a provider seeded for the new
            // run.
            _interactableTinkerRerollProviders.Clear();
            _pickupPickerTinkerRerollProvider = new OrderedPickupTransmutationProvider(rng.nextUlong, null);

            if (!UseDLC3Path)
            {
                run.SetEventFlag("NoSolusHeartOffer");
            }
        }

        void onStageStartGlobal(Stage stage)
        {
            // Rebuilt at every stage start. Because + binds tighter than ^, the seed is (run seed
            // + stages cleared) XOR the constant; for example, seed 100 with 3 stages cleared
            // gives 103 XOR the constant, so the stream depends only on the seed and the stage
            // count.
            _drifterProjectileRng = new Xoroshiro128Plus(Run.instance.seed + (ulong)Run.instance.stageClearCount ^ 934765490567ul);

            // A missing stage or scene def yields Invalid and returns here, which also skips the
            // access codes and teleporter setup below.
            SceneDef sceneDef = stage ? stage.sceneDef : null;
            SceneIndex sceneDefIndex = sceneDef ? sceneDef.sceneDefIndex : SceneIndex.Invalid;
            if (sceneDefIndex == SceneIndex.Invalid)
                return;

            if (sceneDefIndex == _solusWebSceneIndex)
            {
                setupSolusWeb();
            }

            // Server only. On the third stage of a loop (two stages cleared in it), when no access
            // codes controller exists, instantiates the access codes group prefab and spawns each
            // networked child so clients receive it.
            if (NetworkServer.active && UseDLC3Path && !AccessCodesMissionController.instance && Run.instance.stageClearCountInCurrentLoop == 2)
            {
                AsyncOperationHandle<GameObject> accessCodesGroupAssetAsync = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/AccessCodesNode/GROUP_ Access Codes.prefab");
                foreach (NetworkIdentity networkIdentity in UnityEngine.Object.Instantiate(accessCodesGroupAssetAsync.WaitForCompletion()).GetComponentsInChildren<NetworkIdentity>())
                {
                    NetworkServer.Spawn(networkIdentity.gameObject);
                }
                // Checked again because an instance exists only if the spawned group brought a
                // controller with it.
                if (AccessCodesMissionController.instance)
                {
                    AccessCodesMissionController.instance.ActivateCode();
                }
            }

            // Runs on any stage that has a controller, including ones the game placed itself.
            // EnsureComponent keeps it to at most one lock controller on the teleporter.
            if (UseDLC3Path && AccessCodesMissionController.instance && TeleporterInteraction.instance)
            {
                TeleporterInteraction.instance.gameObject.EnsureComponent<TeleporterAccessCodesLockController>();
            }
        }

        void setupSolusWeb()
        {
            SolusWebMissionController solusWebController = InstanceTracker.FirstOrNull<SolusWebMissionController>();
            if (solusWebController)
            {
                // On the DLC3 path only the portal prefab is cleared, while the void prefab below
                // is cleared either way.
                if (UseDLC3Path)
                {
                    solusWebController.PortalPrefab = null;
                }

                solusWebController.VoidPrefab = null;
                return;
            }

            Log.Error("Failed to find mission controller");
        }

        void SolusFight_TriggerServer(On.RoR2.SolusFight.orig_TriggerServer orig, SolusFight self)
        {
            // On the DLC3 path the original trigger runs. Otherwise the original is skipped, and
            // only the boss fight override is applied, and only when the run has the required
            // expansion.
            if (UseDLC3Path)
            {
                orig(self);
            }
            else
            {
                if (self.RunHasRequiredExpansion())
                {
                    self.OverrideBossFight();
                }
            }
        }

        void SolusFight_TriggerSirensCallPortal(On.RoR2.SolusFight.orig_TriggerSirensCallPortal orig, SolusFight self)
        {
            // Off the DLC3 path, the siren's call portal is never triggered.
            if (UseDLC3Path)
            {
                orig(self);
            }
        }

        void Salvage_OnEnter(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // Only the first load of Run.treasureRng is patched. Placing the call after the load
            // makes the loaded value pass through getSalvageRng.
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchLdfld<Run>(nameof(Run.treasureRng))))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Returns the shared per-run generator itself rather than a new one, so consecutive
            // salvages advance one sequence. Without an instance, or before a run starts, the
            // treasure generator is kept.
            static Xoroshiro128Plus getSalvageRng(Xoroshiro128Plus rng)
            {
                if (_instance && _instance._drifterItemRng != null)
                {
                    rng = _instance._drifterItemRng;
                }
                return rng;
            }
            cursor.EmitDelegate(getSalvageRng);
        }

        void DrifterCleanupController_InitRng(On.RoR2.DrifterCleanupController.orig_InitRng orig, DrifterCleanupController self)
        {
            // The original InitRng runs first so the rest of its setup stays. Its generator is
            // then replaced by the per-stage one, which every controller in the stage shares.
            orig(self);
            if (_drifterProjectileRng != null)
                self.rng = _drifterProjectileRng;
        }

        void Surprise_DropTempItemServer(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            if (!cursor.TryGotoNext(MoveType.After, x => x.MatchLdfld<EntityStates.Drone.DroneJunk.Surprise>(nameof(EntityStates.Drone.DroneJunk.Surprise.rng))))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Each drop seeds a new generator from one draw of the junk drone stream. The number
            // of drops so far, rather than the drone's own generator, therefore decides the
            // result.
            static Xoroshiro128Plus getItemRng(Xoroshiro128Plus rng)
            {
                if (_instance && _instance._junkDroneRng != null)
                {
                    rng = new Xoroshiro128Plus(_instance._junkDroneRng.nextUlong);
                }
                return rng;
            }
            cursor.EmitDelegate(getItemRng);
        }

        void TinkerProjectile_ManageMonster(ILContext il)
        {
            // The lambda is never run; it only picks out the int overload of Random.Range.
            MethodInfo randomRangeIntMethod = SymbolExtensions.GetMethodInfo(() => UnityEngine.Random.Range(0, 0));
            if (randomRangeIntMethod == null)
            {
                Log.Error("Failed to find Random.Range method");
                return;
            }

            ILCursor cursor = new ILCursor(il);
            // Matches three consecutive instructions: the load of the eligible debuff index array,
            // the Random.Range(int, int) call and the array element load. cursors[1] sits on the
            // Range call.
            if (!cursor.TryFindNext(out ILCursor[] cursors,
                                    x => x.MatchLdsfld(typeof(BuffCatalog), nameof(BuffCatalog.debuffIndiciesRandomEligible)),
                                    x => x.MatchCallOrCallvirt(randomRangeIntMethod),
                                    x => x.MatchLdelemI4()))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Keeps the unseeded index unless the bounds form a non-empty range and the projectile
            // has a TinkerProjectileRngProvider with a debuff generator. In that case it draws an
            // index between the same bounds from the seeded generator. Random.Range(0, 0) style
            // bounds keep the original value.
            static int getRandomDebuffIndex(int debuffIndex, int min, int max, TinkerProjectile tinkerProjectile)
            {
                if (min < max && tinkerProjectile && tinkerProjectile.TryGetComponent<TinkerProjectileRngProvider>(out TinkerProjectileRngProvider tinkerProjectileRngProvider) && tinkerProjectileRngProvider.DebuffRng != null)
                {
                    debuffIndex = tinkerProjectileRngProvider.DebuffRng.RangeInt(min, max);
                }
                return debuffIndex;
            }

            // Before the call the stack holds min, then max. The first Stloc pops max into minArg
            // and the second pops min into maxArg, so each local holds the opposite of its name.
            // Reloading maxArg, then minArg puts min and max back in order for Random.Range.
            cursor.Goto(cursors[1].Next, MoveType.Before);
            VariableDefinition maxArg = new VariableDefinition(il.Import(typeof(int)));
            il.Method.Body.Variables.Add(maxArg);
            VariableDefinition minArg = new VariableDefinition(il.Import(typeof(int)));
            il.Method.Body.Variables.Add(minArg);
            cursor.Emit(OpCodes.Stloc, minArg);
            cursor.Emit(OpCodes.Stloc, maxArg);
            cursor.Emit(OpCodes.Ldloc, maxArg);
            cursor.Emit(OpCodes.Ldloc, minArg);
            // Random.Range still runs and its result stays on the stack, so the patch replaces the
            // result rather than removing the call.
            cursor.Goto(cursors[1].Next, MoveType.After); // after the call to Random.Range
            // Pushing maxArg (min), then minArg (max), then the projectile gives
            // getRandomDebuffIndex its arguments in declared order, after the unseeded result.
            cursor.Emit(OpCodes.Ldloc, maxArg);
            cursor.Emit(OpCodes.Ldloc, minArg);
            cursor.Emit(OpCodes.Ldarg_0); // instance
            cursor.EmitDelegate(getRandomDebuffIndex);
        }

        void BossGroup_Awake(On.RoR2.BossGroup.orig_Awake orig, BossGroup self)
        {
            // Falls through to the plain Awake unless all of these hold: on the server, in a run,
            // with a seeded generator, in the Solus web scene, and with the boss group on the same
            // object as a SolusWebMissionController.
            if (!NetworkServer.active || _solusHeartBossRngGenerator == null || !Run.instance || !self || !SceneCatalog.mostRecentSceneDef ||
                SceneCatalog.mostRecentSceneDef.sceneDefIndex != _solusWebSceneIndex || !self.GetComponent<SolusWebMissionController>())
            {
                orig?.Invoke(self);
                return;
            }

            // For the length of the original Awake, the run's boss reward generator is swapped for
            // one seeded from the Solus heart stream. The finally block restores the run's own
            // generator even if Awake throws, so later boss groups are unaffected.
            Xoroshiro128Plus origBossRewardRng = Run.instance.bossRewardRng;
            try
            {
                Run.instance.bossRewardRng = new Xoroshiro128Plus(_solusHeartBossRngGenerator.nextUlong);
                orig?.Invoke(self);
            }
            finally
            {
                Run.instance.bossRewardRng = origBossRewardRng;
            }
        }

        private ItemIndex Util_RollTemporaryItemFromItemIndex(On.RoR2.Util.orig_RollTemporaryItemFromItemIndex orig, ItemIndex itemIndex)
        {
            // The provider is null only before the first run starts.
            if (_temporaryItemRollTransmutationProvider != null)
            {
                PickupIndex originalPickupIndex = PickupCatalog.FindPickupIndex(itemIndex);
                PickupIndex rolledTempPickupIndex = _temporaryItemRollTransmutationProvider.GetNextTransmutation(originalPickupIndex);

                // A result equal to the input counts as a failed roll and falls through to the
                // unseeded original below. A different pickup that has no item index gives
                // ItemIndex.None.
                if (originalPickupIndex != rolledTempPickupIndex)
                {
                    PickupDef pickupDef = PickupCatalog.GetPickupDef(rolledTempPickupIndex);
                    if (pickupDef != null && pickupDef.itemIndex != ItemIndex.None)
                    {
                        return pickupDef.itemIndex;
                    }

                    return ItemIndex.None;
                }
            }

            Log.Warning($"Failed to perform seeded roll temporary item for {ItemCatalog.GetItemDef(itemIndex)}, non-seeded roll will be used");
            return orig(itemIndex);
        }

        private void SeededTinkerRerollInteractablePatch(ILContext il)
        {
            ILCursor c = new ILCursor(il);
            // Both RerollPickup hooks search for the same GenerateReroll call and insert the patch
            // just before it.
            if (!c.TryGotoNext(MoveType.Before, x => x.MatchCallOrCallvirt<ShopTerminalBehavior>(nameof(ShopTerminalBehavior.GenerateReroll))))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Nullable local that receives the seeded pickup through the out parameter.
            VariableDefinition newPickupVar = il.AddVariable<UniquePickup?>();
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloca, newPickupVar);
            // Returns true only when a seeded provider produced a pickup. That bool feeds the
            // Brtrue passed to EmitSkipMethodCall, whose emitted block loads newPickupVar.
            c.EmitDelegate((MonoBehaviour self, out UniquePickup? newPickup) =>
            {
                newPickup = null;
                if (_instance && self && self.TryGetComponent<SeededTinkerRerollController>(out SeededTinkerRerollController seededTinkerRerollController))
                {
                    // grab droptable and initial pickup
                    PickupDropTable dropTable = null;
                    UniquePickup initialPickup = UniquePickup.none;
                    // Only shop terminals and pickup distributors are read here. Any other type
                    // logs an error and leaves dropTable null, so no provider is created for it.
                    switch (self)
                    {
                        case ShopTerminalBehavior shopTerminalBehavior:
                            initialPickup = shopTerminalBehavior.pickup;
                            dropTable = shopTerminalBehavior.dropTable;
                            break;
                        case PickupDistributorBehavior pickupDistributorBehavior:
                            initialPickup = pickupDistributorBehavior.pickup;
                            dropTable = pickupDistributorBehavior.dropTable;
                            break;
                        default:
                            Log.Error($"{self.GetType().FullName} is not implemented");
                            break;
                    }

                    int rngId = seededTinkerRerollController.RngId;
                    Dictionary<int, OrderedDropTableTransmutationProvider> interactableTinkerRerollProviders = _instance._interactableTinkerRerollProviders;
                    // Interactables that share an RngId share one provider, seeded base + RngId.
                    // It is built from the drop table of whichever of them rerolls first.
                    if (!interactableTinkerRerollProviders.TryGetValue(rngId, out OrderedDropTableTransmutationProvider orderedTinkerRerollProvider))
                    {
                        // Without a drop table nothing is cached, so a later reroll with the same
                        // RngId tries again to create the provider.
                        if (dropTable)
                        {
                            orderedTinkerRerollProvider = new OrderedDropTableTransmutationProvider(_instance._tinkerInteractableBaseRerollSeed + (ulong)rngId, dropTable);
                            interactableTinkerRerollProviders.Add(rngId, orderedTinkerRerollProvider);
                        }
                        else
                        {
                            Log.Warning($"Null droptable on {Util.GetGameObjectHierarchyName(self.gameObject)} ({self.GetType().FullName})");
                        }
                    }

                    if (orderedTinkerRerollProvider != null)
                    {
                        newPickup = orderedTinkerRerollProvider.GetNextTransmutation(initialPickup);
                    }

                    return newPickup.HasValue;
                }

                return false;
            });
            c.EmitSkipMethodCall(OpCodes.Brtrue, c =>
            {
                c.Emit(OpCodes.Ldloc, newPickupVar);
            });
        }

        void PickupPickerController_RerollCurrentOptions(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // The patch goes before WithPickupIndex, where the rerolled pickup index is on the
            // stack.
            if (!cursor.TryGotoNext(MoveType.Before, x => x.MatchCallOrCallvirt<UniquePickup>(nameof(UniquePickup.WithPickupIndex))))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Replaces the rerolled index with the next transmutation of the option's original
            // pickup index, drawn from the per-run picker provider.
            static PickupIndex seededReroll(PickupIndex rerollPickupIndex, UniquePickup originalPickup)
            {
                if (_instance && _instance._pickupPickerTinkerRerollProvider != null)
                {
                    rerollPickupIndex = _instance._pickupPickerTinkerRerollProvider.GetNextTransmutation(originalPickup.pickupIndex);
                }
                return rerollPickupIndex;
            }

            int originalPickupVarIndex = -1;
            // TryFindPrev searches backward without moving the cursor. It takes the nearest
            // earlier ldloca of a UniquePickup local as the original option.
            if (!cursor.TryFindPrev(out ILCursor[] foundCursors, x => x.MatchLdloca(typeof(UniquePickup), il, out originalPickupVarIndex)))
            {
                Log.Error("Failed to find original pickup variable index");
                return;
            }

            // Loads that local by value as the second delegate argument, after the rerolled index
            // already on the stack.
            cursor.Emit(OpCodes.Ldloc, originalPickupVarIndex);
            cursor.EmitDelegate(seededReroll);

            // Moves back from the insertion point to the nearest earlier Run.treasureRng load. The
            // code that consumes that value then receives a new generator built from it, not
            // treasureRng itself.
            if (!cursor.TryGotoPrev(MoveType.After, x => x.MatchLdfld<Run>(nameof(Run.treasureRng))))
            {
                Log.Error("Failed to find recycle rng override patch location");
                return;
            }

            static Xoroshiro128Plus overrideRng(Xoroshiro128Plus original)
            {
                return new Xoroshiro128Plus(original);
            }

            cursor.EmitDelegate(overrideRng);
        }

        /// <summary>
        /// Only ever narrows the original answer. It can turn true into false when the DLC3 path is
        /// on, the scene is the computational exchange and no connected player owns a permanent
        /// MasterCore. In that case the pickup is allowed only if it is among the other ingredients
        /// of some MasterCore recipe, given consumedIngredients.
        /// </summary>
        bool CraftingController_CanTakePickupAfterUseByIngredientSlots(On.RoR2.CraftingController.orig_CanTakePickupAfterUseByIngredientSlots orig, CraftingController self, PickupIndex pickupIndex, PickupIndex[] consumedIngredients)
        {
            bool result = orig(self, pickupIndex, consumedIngredients);
            if (result && UseDLC3Path)
            {
                // Uses the current stage's scene def, or the most recent scene def when no stage
                // exists.
                SceneDef sceneDef = Stage.instance ? Stage.instance.sceneDef : SceneCatalog.mostRecentSceneDef;
                SceneIndex sceneDefIndex = sceneDef ? sceneDef.sceneDefIndex : SceneIndex.Invalid;
                if (sceneDefIndex != SceneIndex.Invalid && sceneDefIndex == _computationalExchangeSceneIndex)
                {
                    bool masterCoreEnabledInConnectedPlayers = false;
                    foreach (PlayerCharacterMasterController playerCharacterMasterController in PlayerCharacterMasterController.instances)
                    {
                        if (playerCharacterMasterController.isConnected && playerCharacterMasterController.master && playerCharacterMasterController.master.inventory && playerCharacterMasterController.master.inventory.GetItemCountPermanent(DLC3Content.Items.MasterCore) > 0)
                        {
                            masterCoreEnabledInConnectedPlayers = true;
                            break;
                        }
                    }
                    if (!masterCoreEnabledInConnectedPlayers)
                    {
                        // If no MasterCore recipe is registered, the original result stands.
                        if (CraftableCatalog.resultToRecipeSearchTable.TryGetValue(PickupCatalog.FindPickupIndex(DLC3Content.Items.MasterCore.itemIndex), out List<CraftableCatalog.RecipeEntry> masterCoreRecipes))
                        {
                            bool masterCoreInOtherIngredients = false;
                            foreach (CraftableCatalog.RecipeEntry masterCoreRecipe in masterCoreRecipes)
                            {
                                if (masterCoreRecipe.GetOtherIngredients(consumedIngredients).Contains(pickupIndex))
                                {
                                    masterCoreInOtherIngredients = true;
                                    break;
                                }
                            }
                            if (!masterCoreInOtherIngredients)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return result;
        }

        static void AccessCodesMissionController_OnStartServer(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            // Matches the length test on a PointOfInterest[] local. MoveType.After leaves
            // cursor.Prev on the matched branch instruction.
            if (!cursor.TryGotoNext(MoveType.After,
                                    // PointOfInterest[] array10 <- ...;
                                    x => x.MatchLdloc(typeof(RoR2.PointOfInterest.PointOfInterest[]), il, out _),
                                    // array10.Length;
                                    x => x.MatchLdlen(),
                                    // array10.Length <- (int)...;
                                    x => x.MatchConvI4(),
                                    // 0;
                                    x => x.MatchLdcI4(0),
                                    // if (array10.Length < 0)
                                    x => x.MatchBlt(out _)))
            {
                Log.Error("Failed to find patch location");
                return;
            }

            // Blt against 0 branches when the length is below 0. Ble_Un compares unsigned and
            // branches only when the length is 0.
            cursor.Prev.OpCode = OpCodes.Ble_Un; // bypass check for sufficient points of interest
        }

        void BossGroup_DropRewards(ILContext il)
        {
            // Rewrites the boss drop table list in place, sorted by ordinal name compare, so the
            // BossGroup reads the new order. Tables whose names compare equal collapse to one,
            // since SortedSet keeps a single element per 0 result. The companion boss's table is
            // then removed, so it is offered only through replaceLastTemporaryDrop.
            static void sortAndImportTemporaryDropTable(BossGroup instance)
            {
                // The ref cannot reassign the field, but the list it refers to is mutated.
                ref readonly List<PickupDropTable> bossDropTablesRef = ref instance.bossDropTables;
                if (bossDropTablesRef == null)
                {
                    Log.Warning("N/A");
                    return;
                }

                SortedSet<PickupDropTable> sortedSet = new SortedSet<PickupDropTable>(Comparer<PickupDropTable>.Create((a, b) =>
                {
                    return string.CompareOrdinal(a.name, b.name);
                }));
                sortedSet.UnionWith(bossDropTablesRef);
                bossDropTablesRef.Clear();
                bossDropTablesRef.AddRange(sortedSet);

                if (getTemporaryDropTable(instance, out PickupDropTable tempTable))
                {
                    // Remove drops only the first match; false means the table was not in the
                    // sorted list.
                    if (bossDropTablesRef.Remove(tempTable))
                    {
                        Log.Info($"Skipping `{tempTable.name}`.");
                    }
                    else
                    {
                        Log.Error($"`{tempTable.name}` not available.");
                    }
                }
            }

            // Substitutes the companion boss's table for the last pick only. For example, with
            // count 3, only index 2 is replaced; with no companion table, every pick is unchanged.
            static PickupDropTable replaceLastTemporaryDrop(PickupDropTable choice, int index, int count, BossGroup instance)
            {
                if (index + 1 == count && getTemporaryDropTable(instance, out PickupDropTable tempTable))
                {
                    choice = tempTable;
                    Log.Info($"Replaced the last choice with `{tempTable.name}`.");
                }
                return choice;
            }

            ILCursor cursor = new ILCursor(il);
            // The first predicate matches the skipTotalChoicesDepressed field load, and during the
            // search it also requires an earlier brfalse and, before that, a literal 4. The
            // remaining predicates require a store followed by two local loads.
            bool found = cursor.TryGotoNext(MoveType.Before,
                                            x =>
                                            {
                                                // int num7 <- skipped;
                                                bool result = x.MatchLdfld<BossGroup>(nameof(BossGroup.skipTotalChoicesDepressed));
                                                if (!result)
                                                    return result;

                                                // if (this.skipTotalChoicesDepressed)
                                                result = cursor.TryGotoPrev(MoveType.After, x => x.MatchBrfalse(out _))
                                                // int num7 <- 4;
                                                      && cursor.TryGotoPrev(MoveType.After, x => x.MatchLdcI4(4));
                                                return result;
                                            },
                                            x => x.MatchStloc(out _),
                                            x => x.MatchLdloc(out _),
                                            x => x.MatchLdloc(out _));

            if (!found)
            {
                Log.Error("Failed to find total choice count location");
                return;
            }
            // Passes the BossGroup so the tables are sorted and pruned before the choice picks
            // below read them.
            cursor.Emit(OpCodes.Ldarg_0);
            cursor.EmitDelegate(sortAndImportTemporaryDropTable);

            // Targets the indexer read on bossDropTables, where each choice is picked from the
            // list.
            found = cursor.TryGotoNext(MoveType.Before,
                                       x => x.MatchLdfld<BossGroup>(nameof(BossGroup.bossDropTables)),
                                       x => x.MatchLdloc(out _),
                                       x => x.MatchCallOrCallvirt<List<PickupDropTable>>("get_Item"));
            if (!found)
            {
                Log.Error("Failed to find droptable choice location");
                return;
            }
            // Local 5 supplies the loop index and ldarg.0 the BossGroup, the last two arguments of
            // replaceLastTemporaryDrop.
            cursor.Emit(OpCodes.Ldloc, 5); // index
            cursor.Emit(OpCodes.Ldarg_0); // instance
            cursor.EmitDelegate(replaceLastTemporaryDrop);

            // Succeeds only on a teleporter's boss group whose companion boss director has a
            // current card. The table comes from DeathRewards on the body prefab of that card's
            // master. Returns true exactly when a non-null table was found.
            static bool getTemporaryDropTable(BossGroup instance, out PickupDropTable table)
            {
                table = null;
                if (instance.TryGetComponent<TeleporterInteraction>(out TeleporterInteraction monsterTeleporter))
                {
                    CombatDirector companionBossDirector = monsterTeleporter.companionBoss;
                    if (companionBossDirector)
                    {
                        SpawnCard spawnCard = companionBossDirector.currentMonsterCard?.GetSpawnCard();
                        if (spawnCard && spawnCard.prefab.GetComponent<CharacterMaster>().bodyPrefab.TryGetComponent<DeathRewards>(out DeathRewards deathRewards))
                        {
                            table = deathRewards.bossDropTable;
                        }
                    }
                }
                return table;
            }
        }

        /// <summary>
        /// Server-side lock. On each fixed update, the teleporter is locked while any
        /// SolusPathPortalTracker exists, or while the global teleporter has not passed
        /// IdleToCharging and is not accessing codes.
        /// </summary>
        sealed class TeleporterAccessCodesLockController : MonoBehaviour
        {
            TeleporterInteraction _teleporterInteraction;
            void Awake()
            {
                _teleporterInteraction = GetComponent<TeleporterInteraction>();
            }

            void FixedUpdate()
            {
                if (NetworkServer.active)
                {
                    _teleporterInteraction.locked = InstanceTracker.Any<SolusPathPortalTracker>() || (TeleporterInteraction.instance.activationState <= TeleporterInteraction.ActivationState.IdleToCharging && !TeleporterInteraction.instance.isAccessingCodes);
                }
            }
        }

        /// <summary>
        /// Attached to the offering body prefab by DLC3.OnEnable. Intangible is added on each
        /// enable and removed on each disable, so repeated toggling leaves no extra stacks.
        /// </summary>
        sealed class SolusHeartOfferingBodyController : MonoBehaviour
        {
            CharacterBody _body;
            void Awake()
            {
                _body = GetComponent<CharacterBody>();
            }
            void OnEnable()
            {
                _body.AddBuff(RoR2Content.Buffs.Intangible);
            }
            void OnDisable()
            {
                _body.RemoveBuff(RoR2Content.Buffs.Intangible);
            }
        }

        /// <summary>
        /// Keeps the eye portal interactable only while some connected player's inventory satisfies
        /// a MasterCore recipe.
        /// </summary>
        sealed class EyePortalLockController : MonoBehaviour
        {
            [SystemInitializer(typeof(CraftableCatalog), typeof(PickupCatalog))]
            private static void Init()
            {
                // The load is asynchronous, so the component is added in the completion callback.
                // A failed or invalid handle is logged and skipped.
                var handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/EyePortal/EyePortal.prefab");
                handle.Completed += handle =>
                {
                    if (!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded || !handle.Result)
                    {
                        Log.Error($"Failed to load eye portal prefab: {(handle.IsValid() ? handle.OperationException : (object)"invalid handle")}");
                        return;
                    }

                    handle.Result.EnsureComponent<EyePortalLockController>();
                };
            }

            GenericInteraction _interaction;
            void Awake()
            {
                _interaction = GetComponent<GenericInteraction>();
            }
            void OnEnable()
            {
                Inventory.onInventoryChangedGlobal += onInventoryChangedGlobal;
                _interaction.onActivation.AddListener(onInteract);
                // Refreshes at once so the state is right before any inventory changes arrive.
                refreshInteractability();
            }
            void OnDisable()
            {
                Inventory.onInventoryChangedGlobal -= onInventoryChangedGlobal;
                _interaction.onActivation.RemoveListener(onInteract);
            }

            void onInventoryChangedGlobal(Inventory inventory)
            {
                CharacterMaster characterMaster;
                // Only inventories on masters with a player controller trigger a refresh; other
                // inventory changes are ignored.
                if (inventory.TryGetComponent<CharacterMaster>(out characterMaster) && characterMaster.playerCharacterMasterController)
                {
                    refreshInteractability();
                }
            }

            void refreshInteractability()
            {
                // Any connected player with a valid selection for any MasterCore recipe makes the
                // portal Available. Otherwise it is ConditionsNotMet, including when no recipe is
                // registered.
                bool masterCoreObtainable = false;
                if (CraftableCatalog.resultToRecipeSearchTable.TryGetValue(PickupCatalog.FindPickupIndex(DLC3Content.Items.MasterCore.itemIndex), out List<CraftableCatalog.RecipeEntry> masterCoreRecipes))
                {
                    foreach (PlayerCharacterMasterController playerCharacterMasterController in PlayerCharacterMasterController.instances)
                    {
                        if (playerCharacterMasterController.isConnected)
                        {
                            CharacterMaster master = playerCharacterMasterController.master;
                            if (master && master.inventory)
                            {
                                foreach (CraftableCatalog.RecipeEntry masterCoreRecipe in masterCoreRecipes)
                                {
                                    if (masterCoreRecipe.ValidateSelection(master.inventory))
                                    {
                                        masterCoreObtainable = true;
                                        break;
                                    }
                                }
                                if (masterCoreObtainable)
                                    break;
                            }
                        }
                    }
                }
                _interaction.Networkinteractability = masterCoreObtainable ? Interactability.Available : Interactability.ConditionsNotMet;
            }
            void onInteract(Interactor interactor)
            {
                // Disabling after activation unsubscribes from inventory changes, so the
                // interactability last set is kept.
                enabled = false;
            }
        }
    }
}
