/*
 * Tests the plug-in's DLC3 options inside race runs. InRun sets Main.UseDLC3Path off or on for
 * each test and restores it afterwards. The path-off test checks the heart offer flag, the
 * solusweb mission's prefabs, and the Solus fight's companion boss and portal. The path-on tests
 * check the access codes mission, the teleporter lock, the heart's intangibility, the crafting
 * guard and the eye portal lock. SeededDraws gathers many randomized results from one run, and the
 * last test needs the same list whether or not the treasure stream was advanced first and an extra
 * stage visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates.Drifter;
using EntityStates.Drone.DroneJunk;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Items = RoR2.RoR2Content.Items;
using Object = UnityEngine.Object;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class DLC3Tests
    {
        /// <summary>
        /// Instantiates a DLC3 prefab into the scene, so it takes part in later frames.
        /// </summary>
        static GameObject Load(string key) => Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/" + key).WaitForCompletion());
        static PickupIndex Pickup(ItemDef item) => PickupCatalog.FindPickupIndex(item.itemIndex);
        /// <summary>
        /// Looked up on every use, so after each Advance it gives the current stage's mission.
        /// </summary>
        static SolusWebMissionController Mission => InstanceTracker.FirstOrNull<SolusWebMissionController>();
        /// <summary>
        /// Creates a bare GameObject named after the type, holding only its Transform and a T.
        /// </summary>
        static T Spawn<T>() where T : Component => new GameObject(typeof(T).Name, typeof(T)).GetComponent<T>();

        /// <summary>
        /// Moves the run to the named scene, then runs one frame so the new stage's objects get
        /// their first update.
        /// </summary>
        static void Advance(Run run, string scene)
        {
            run.AdvanceStage(SceneCatalog.GetSceneDefFromSceneName(scene));
            Engine.Frame();
        }

        // A race run (OPEN1 loadout 1: DLC3 on) with Solus Heart Ending set as given, then restored.
        static void InRun(bool dlc3Path, Action<Run> test)
        {
            // The config value is saved and put back in finally, so a failing assertion still
            // leaves the shared game's setting as found.
            bool old = Main.UseDLC3Path.Value;
            Main.UseDLC3Path.Value = dlc3Path;
            try
            {
                Run run = Hub.StartRun();
                Engine.Frames(2);
                test(run);
            }
            finally
            {
                Main.UseDLC3Path.Value = old;
            }
        }

        [Fact]
        public void J33_PathOff_NoHeartOfferNoSirensPortalVoidCleared()
        {
            InRun(false, run =>
            {
                // With the path off, the run carries NoSolusHeartOffer, and on solusweb the
                // mission keeps its portal prefab but has no void prefab.
                Assert.True(run.GetEventFlag("NoSolusHeartOffer"));
                Advance(run, "solusweb");
                Assert.Null(Mission.VoidPrefab);
                Assert.NotNull(Mission.PortalPrefab);

                var fight = Object.FindObjectOfType<SolusFight>();
                var teleporter = TeleporterInteraction.instance;
                fight.TriggerServer();
                // The fight makes its own CombatDirector the teleporter's companion boss, but with
                // the path off it opens no sirens call portal.
                Assert.Same(fight.GetComponent<CombatDirector>(), teleporter.companionBoss);
                fight.TriggerSirensCallPortal();
                Assert.Null(fight.sirensCallPortal);

                // After the companion is cleared and the rule book turns the DLC3 expansion off,
                // triggering again must leave the companion unset.
                teleporter.companionBoss = null;
                run.ruleBook.ApplyChoice(RuleCatalog.FindChoiceDef("Expansions.DLC3.Off"));
                fight.TriggerServer();
                Assert.Null(teleporter.companionBoss);
            });
        }

        [Fact]
        public void J33_PathOn_AccessCodesTeleporterLockSolusWebHeart()
        {
            InRun(true, run =>
            {
                Assert.False(run.GetEventFlag("NoSolusHeartOffer"));
                // A mission without points of interest does not start.
                NetworkServer.Spawn(Spawn<AccessCodesMissionController>().gameObject);
                Assert.False(AccessCodesMissionController.instance);

                // goolake starts no mission, while frozenwall does, with its first code node
                // active.
                Advance(run, "goolake");
                Assert.False(AccessCodesMissionController.instance);
                Advance(run, "frozenwall");
                var codes = AccessCodesMissionController.instance;
                Assert.Same(codes.codeNodes[0], codes.activeCode);

                var teleporter = TeleporterInteraction.instance;
                // Each check runs two frames before reading, so the value read is the one the
                // per-frame update produced after the change.
                bool Locked()
                {
                    Engine.Frames(2);
                    return teleporter.locked;
                }
                // The teleporter starts locked while the codes mission runs. It unlocks while
                // codes are being accessed or once it is charging. A HardwareProgPortal in the
                // scene locks it again even while it is charging, until the portal is destroyed;
                // Destroy takes effect at frame end, which Locked's frames provide.
                Assert.True(Locked());
                teleporter.isAccessingCodes = true;
                Assert.False(Locked());
                teleporter.isAccessingCodes = false;
                teleporter.activationState = TeleporterInteraction.ActivationState.Charging;
                Assert.False(Locked());
                var portal = Load("HardwareProgPortal.prefab");
                Assert.True(Locked());
                Object.Destroy(portal);
                Assert.False(Locked());

                Advance(run, "solusweb");
                // With the path on, solusweb's mission has neither prefab, and the fight opens the
                // sirens call portal.
                Assert.Null(Mission.PortalPrefab);
                Assert.Null(Mission.VoidPrefab);
                var fight = Object.FindObjectOfType<SolusFight>();
                fight.TriggerServer();
                Assert.NotNull(fight.sirensCallPortal);

                var heart = Load("SolusHeart/SolusHeartBody_Offering.prefab").GetComponent<CharacterBody>();
                // The offering heart starts with one Intangible stack, which is taken off when its
                // object is deactivated.
                Assert.Equal(1, heart.GetBuffCount(RoR2Content.Buffs.Intangible));
                heart.gameObject.SetActive(false);
                Assert.Equal(0, heart.GetBuffCount(RoR2Content.Buffs.Intangible));
            });
        }

        [Fact]
        public void J33_PathOn_CraftingGuardAndEyePortalLock()
        {
            InRun(true, run =>
            {
                // The Master Core recipe is Knurl and Clover; the craft consumed a Knurl.
                bool CanTake(ItemDef item) => Spawn<CraftingController>().CanTakePickupAfterUseByIngredientSlots(Pickup(item), new[] { Pickup(Items.Knurl) });
                Assert.True(CanTake(Items.Syringe));
                // Before computationalexchange any item may be taken. There, Syringe and Knurl are
                // refused while Clover is allowed. Syringe is allowed again once the player owns a
                // Master Core, and also after the path is switched off.
                Advance(run, "computationalexchange");
                Assert.False(CanTake(Items.Syringe));
                Assert.True(CanTake(Items.Clover));
                Assert.False(CanTake(Items.Knurl));

                var master = PlayerCharacterMasterController.instances[0].master;
                var inventory = master.inventory = master.GetComponent<Inventory>(); // linked as the game links it
                inventory.GiveItemPermanent(DLC3Content.Items.MasterCore);
                Assert.True(CanTake(Items.Syringe));
                inventory.RemoveItemPermanent(DLC3Content.Items.MasterCore.itemIndex);
                Main.UseDLC3Path.Value = false;
                Assert.True(CanTake(Items.Syringe));

                // These checks run with UseDLC3Path already set false above. The portal needs both
                // Knurl and Clover, and after it is activated, losing the Clover keeps it
                // Available.
                var eye = Load("EyePortal/EyePortal.prefab").GetComponent<GenericInteraction>();
                Assert.Equal(Interactability.ConditionsNotMet, eye.interactability);
                inventory.GiveItemPermanent(Items.Knurl);
                inventory.GiveItemPermanent(Items.Clover);
                Assert.Equal(Interactability.Available, eye.interactability);
                eye.onActivation.Invoke(null);
                inventory.RemoveItemPermanent(Items.Clover.itemIndex);
                Assert.Equal(Interactability.Available, eye.interactability);
            });
        }

        [Fact]
        public void J33_SeededDrawsRepeatForOneSeed() => Assert.Equal(SeededDraws(false), SeededDraws(true));

        static List<object> SeededDraws(bool othersDrewFirst)
        {
            var draws = new List<object>();
            InRun(false, run =>
            {
                Xoroshiro128Plus treasure = run.treasureRng;
                // With othersDrewFirst, the treasure stream is stepped three times first, so equal
                // lists show that none of the later draws depend on it.
                for (int i = 0; othersDrewFirst && i < 3; i++) treasure.Next();
                var body = PlayerCharacterMasterController.instances[0].master.GetBodyObject();
                int dropped = PickupDropletController.created.Count;
                (ulong, ulong) state = (treasure.state0, treasure.state1);
                // The entity state is made by hand with only its gameObject set and entered
                // directly.
                new Salvage { gameObject = body }.OnEnter();
                var picker = Spawn<PickupPickerController>();
                // Two fixed starting options are rerolled three times, and every option of every
                // reroll is recorded.
                picker.options = new[] { Items.Syringe, Items.Feather }.Select(i => new PickupPickerController.Option { pickup = new UniquePickup(Pickup(i)) }).ToArray();
                for (int i = 0; i < 3; i++)
                {
                    picker.RerollCurrentOptions();
                    draws.AddRange(picker.options.Select(o => (object)o.pickup));
                }
                Assert.Equal(state, (treasure.state0, treasure.state1));

                new Surprise { gameObject = body }.OnEnter();
                draws.AddRange(PickupDropletController.created.Skip(dropped).Select(d => (object)d.pickup));
                // One value drawn from a new cleanup controller's rng is recorded.
                draws.Add(Spawn<DrifterCleanupController>().rng.nextUlong);
                var wave = ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex("TinkerWave"));
                // Each of four fresh monsters must get exactly one buff from a TinkerWave
                // projectile, since Single throws if a monster has none or several.
                for (int i = 0; i < 4; i++)
                {
                    var monster = Spawn<CharacterBody>();
                    Object.Instantiate(wave).GetComponent<TinkerProjectile>().ManageMonster(monster);
                    draws.Add(BuffCatalog.buffDefs.Single(monster.HasBuff));
                }
                // Three temporary rolls from Syringe are recorded. Knurl must come back unchanged,
                // with the non-seeded roll message logged.
                for (int i = 0; i < 3; i++) draws.Add(Util.RollTemporaryItemFromItemIndex(Items.Syringe.itemIndex));
                int mark = Game.Mark();
                Assert.Equal(Items.Knurl.itemIndex, Util.RollTemporaryItemFromItemIndex(Items.Knurl.itemIndex));
                Assert.Contains("non-seeded roll will be used", Game.Since(mark));

                // Tinker rerolls, from a pickup of the table drawn alike in both runs.
                GameObject Networked(string name) => Object.Instantiate(ContentManager.networkedObjectPrefabs.First(p => p.name == name));
                var terminal = Networked("ShopTerminal").GetComponent<ShopTerminalBehavior>();
                var distributor = Networked("PickupDistributor").GetComponent<PickupDistributorBehavior>();
                Engine.Frame();
                // The start pickup comes from the terminal's table with the fixed seed 7, the same
                // in both runs. The first reroll must change it, and each pair of terminal and
                // distributor results is recorded.
                var start = terminal.dropTable.GeneratePickup(new Xoroshiro128Plus(7));
                terminal.SetPickup(start, false);
                distributor.pickup = start;
                for (int i = 0; i < 3; i++)
                {
                    terminal.RerollPickup();
                    distributor.RerollPickup();
                    Assert.True(i > 0 || start != terminal.pickup);
                    draws.Add((terminal.pickup, distributor.pickup));
                }

                // Visiting goolake first in one run must not change the first draw of the solusweb
                // boss group.
                if (othersDrewFirst) Advance(run, "goolake");
                Advance(run, "solusweb");
                draws.Add(Mission.GetComponent<BossGroup>().rng.nextUlong);
            });
            return draws;
        }
    }
}
