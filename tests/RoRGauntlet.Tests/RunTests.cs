/*
 * Checks that a race run's random outcomes depend only on the loadout, and that the plug-in's
 * stage, shop and drop rules hold. Play runs five stages of a loadout and records, per stage, the
 * scene, the state of every seeded interactable's rng, the bonus money packs from kills, and the
 * teleporter drop's velocity. Runs are compared as lists of strings built by State. Exit leaves a
 * stage either by the teleporter or by a spawned portal, and returns the new stage rng so that
 * routes through hidden realms can be compared. The other tests cover the stage pick fallback,
 * Eulogy Zero, Enigma, the closed bazaar shop and hidden multishop terminals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Items;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static RoR2.Artifacts.EnigmaArtifactManager;
using static RoR2.RoR2Content;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class RunTests
    {
        /// <summary>
        /// Writes both state words as 16 hex digits each. For example, state0 = 1 and state1 = 255
        /// give 0000000000000001 followed by 00000000000000ff; equal strings mean equal generator
        /// states.
        /// </summary>
        private static string State(Xoroshiro128Plus rng) => $"{rng.state0:x16}{rng.state1:x16}";

        private static PickupIndex Pickup(ItemDef item) => PickupCatalog.FindPickupIndex(item.itemIndex);

        private static CharacterMaster Player => PlayerCharacterMasterController.instances[0].master;

        /// <summary>
        /// T is appended after the other component types, so it is added last on the new object.
        /// </summary>
        private static T Spawn<T>(string name, params Type[] others) where T : Component =>
            new GameObject(name, others.Append(typeof(T)).ToArray()).GetComponent<T>();

        /// <summary>Leaves by the teleporter, or a portal to the scene: the new stage rng.</summary>
        private static string Exit(string scene = null)
        {
            // With no scene it uses the current stage's teleporter; with a scene it builds a fresh
            // portal object named PortalShop.
            var exit = scene == null ? GameObject.Find("Teleporter1").GetComponent<SceneExitController>() : Spawn<SceneExitController>("PortalShop");
            // Only the teleporter follows the run's chosen next stage; a portal goes to
            // destinationScene.
            exit.useRunNextStageScene = scene == null;
            exit.destinationScene = SceneCatalog.GetSceneDefFromSceneName(scene);
            exit.Begin();
            // The stage rng is read after Begin, so it is the rng of the stage just entered.
            return State(Run.instance.stageRng);
        }

        /// <summary>The loadout's run, whatever the race would pick; per stage: scene, seeded rngs,
        /// Ghor's Tome packs, teleporter drop.</summary>
        private static List<string> Play(int loadout, bool otherChest)
        {
            int current = Main.CurrentLoadout.Value;
            Hub.Join("OPEN1");
            // The loadout is set before Ready, so the run starts from that loadout's seed whatever
            // the race would pick.
            Game.Type($"set_loadout {loadout}");
            Game.Type("click ReadyButton");
            Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
            // Five stacks of the bonus gold pack item make the kills below drop BonusMoneyPack
            // objects.
            Player.inventory.GiveItemPermanent(Items.BonusGoldPackOnKill, 5);
            var record = new List<string> { Run.instance.seed.ToString() };
            for (int stage = 0; stage < 5; stage++)
            {
                // Another chest first, as on another route, changes none.
                if (otherChest) Spawn<ChestBehavior>("Chest1", typeof(PurchaseInteraction));
                Component[] seeded =
                {
                    Spawn<ChestBehavior>("Lockbox", typeof(PurchaseInteraction)), Spawn<OptionChestBehavior>("LockboxVoid", typeof(PurchaseInteraction)),
                    Spawn<MultiShopController>("FreeChestMultiShop"), Spawn<ShopTerminalBehavior>("FreeChestTerminal", typeof(PurchaseInteraction)), Spawn<PurchaseInteraction>("VendingMachine"),
                };
                // One frame passes so the new components are past their first update before their
                // rng fields are read.
                Engine.Frame();
                var events = Spawn<GlobalEventManager>("GlobalEventManager");
                string tome = "";
                // Each of the 20 kills appends the running count of BonusMoneyPack objects; for
                // example, counts 0, 1 and 1 append "011".
                for (int kill = 0; kill < 20; kill++)
                {
                    events.OnCharacterDeath(new DamageReport { attackerMaster = Player, damageInfo = new DamageInfo() });
                    tome += Object.FindObjectsOfType<GameObject>().Count(g => g.name.StartsWith("BonusMoneyPack"));
                }
                GameObject.Find("Teleporter1").GetComponent<BossGroup>().DropRewards();
                // The vending machine's is last (field 8).
                var rngs = seeded.SelectMany(c => c.GetComponents<Component>()).Select(c => c.GetType().GetField("rng")?.GetValue(c)).OfType<Xoroshiro128Plus>().Select(State);
                // Gives scene;rng1;...;rng8;tome;velocity, so fields 1 to 8 are rng states, field
                // 9 is the pack counts and field 10 is the drop velocity.
                record.Add(string.Join(";", rngs.Prepend(Stage.instance.sceneDef.cachedName).Append(tome).Append(PickupDropletController.created.Last().velocity.ToString())));
                Exit();
            }
            // The loadout is put back only when all five stages succeed.
            Main.CurrentLoadout.Value = current;
            return record;
        }

        [Fact]
        public void J14_RunsOfALoadoutRepeatItsStagesAndSeededOutcomes()
        {
            List<string> first = Play(1, false), again = Play(1, true), other = Play(3, false);
            // A fixed seed is expected for loadout 1.
            Assert.Equal("1234567890123", first[0]);
            Assert.Equal(new[] { "golemplains", "goolake", "frozenwall", "dampcavesimple", "skymeadow" }, first.Skip(1).Select(s => s.Split(';')[0]));
            Assert.Equal(first, again);
            // All but the vending machine's, fixed for every seed.
            string Column(List<string> r, int f) => string.Join("|", r.Skip(1).Select(s => s.Split(';')[f]));
            // Column joins one field over the five stages; every field except the vending
            // machine's must differ between loadouts 1 and 3.
            Assert.All(Enumerable.Range(1, 10).Where(f => f != 8), f => Assert.NotEqual(Column(first, f), Column(other, f)));
        }

        [Fact]
        public void J14_HiddenRealmStagePickShrineEulogyAndEnigmaRules()
        {
            // Bazaar, stage 2, bazaar again; then stage 2 and the bazaar without the first visit.
            Hub.StartRun();
            // The first run goes stage 1, then the bazaar, then stage 2, then the bazaar a second
            // time.
            string fromStage1 = Exit("bazaar"), stage2 = Exit(), secondVisit = Exit("bazaar");
            Run run = Hub.StartRun();
            // Stage 2's rng is the same with or without the bazaar detour.
            Assert.Equal(stage2, Exit());
            Assert.Equal(fromStage1, Exit("bazaar"));
            // A first bazaar visit gets the same rng whether it starts from stage 1 or stage 2,
            // while a second visit gets another.
            Assert.NotEqual(fromStage1, secondVisit);

            // A halcyon shrine's drop angle follows its rng.
            var shrine = Spawn<HalcyoniteShrineInteractable>("ShrineHalcyonite");
            shrine.rng = new Xoroshiro128Plus(77);
            shrine.DropRewards();
            Object.DestroyImmediate(shrine.gameObject);
            // The drop angle must be the first RangeInt(0, 360) draw from a generator seeded like
            // the shrine's.
            Assert.Equal(BossGroup.DropVelocity(new Xoroshiro128Plus(77).RangeInt(0, 360)), PickupDropletController.created.Last().velocity);

            // No offered stage is the loadout's: the game's pick, and a warning.
            var choices = new WeightedSelection<SceneDef>();
            choices.AddChoice(SceneCatalog.GetSceneDefFromSceneName("ancientloft"), 1);
            int mark = Game.Mark();
            run.PickNextStageScene(choices);
            Assert.Equal("ancientloft", run.nextStageScene.baseSceneName);
            // When only a stage outside the loadout is offered, that stage is still taken and a
            // warning is logged.
            Assert.Contains("No valid stage found.", Game.Since(mark));

            // Eulogy Zero leaves the rng it is given where it was.
            Engine.Frame();
            Player.inventory.GiveItemPermanent(Items.RandomlyLunar, 20);
            var rng = new Xoroshiro128Plus(5);
            // The second pickup is first converted with rng, then both are converted together with
            // the same rng.
            PickupIndex[] pickups = { Pickup(Items.Hoof), RandomlyLunarUtils.CheckForLunarReplacement(new UniquePickup(Pickup(Items.Syringe)), rng).pickupIndex };
            RandomlyLunarUtils.CheckForLunarReplacementUniqueArray(pickups, rng);
            Assert.All(pickups, p => Assert.Equal(Pickup(Items.LunarTrinket), p));
            // After both conversions the rng must still be in its seed-5 state.
            Assert.Equal(State(new Xoroshiro128Plus(5)), State(rng));

            // For the same seed, the second argument does not change the equipment picked.
            Assert.Equal(GetRandomEquipment(new Xoroshiro128Plus(5), 0), GetRandomEquipment(new Xoroshiro128Plus(5), 1));
            var slot = Player.GetBody().gameObject.AddComponent<EquipmentSlot>();
            foreach (bool isPlayer in new[] { true, false })
            {
                // Drawn from, left alone.
                slot.characterBody.isPlayerControlled = isPlayer;
                Xoroshiro128Plus[] streams = { serverInitialEquipmentRng, serverActivationEquipmentRng };
                // A player draws from the initial-equipment stream and anything else from the
                // activation stream; reversing puts the drawn stream first.
                if (!isPlayer) Array.Reverse(streams);
                var copy = new Xoroshiro128Plus(streams[0]);
                var equipment = GetRandomEquipment(copy, 0);
                // Expected: the drawn stream is advanced exactly as one GetRandomEquipment call
                // advanced the copy, and the other stream is unchanged.
                string expected = State(copy) + State(streams[1]);
                TriggerEnigmaServer(slot, EquipmentIndex.None, default);
                Assert.Equal(equipment, Player.inventory.currentEquipmentIndex);
                Assert.Equal(expected, State(streams[0]) + State(streams[1]));
            }
        }

        [Fact]
        public void J18_BazaarShopClosedLunarDropsTrinketExitsTakeTrinketsUntilEnableLunars()
        {
            Run run = Hub.StartRun();
            var inventory = Player.inventory;
            PickupIndex[] trinket = { Pickup(Items.LunarTrinket) };
            string[] kinds = { "LunarShopTerminal", "LunarTable", "LunarRecycler", "SeerStation" };
            try
            {
                foreach (bool race in new[] { true, false })
                {
                    // During the race both lunar drop lists hold only the trinket; after
                    // enable_lunars and BuildDropTable they must not.
                    Assert.Equal(race, run.availableLunarCombinedDropList.SequenceEqual(trinket) && run.availableLunarItemDropList.SequenceEqual(trinket));
                    Exit("bazaar");
                    var shop = Object.FindObjectsOfType<GameObject>().Where(g => kinds.Any(g.name.StartsWith)).ToArray();
                    // Each of the four shop kinds must be present in the bazaar.
                    Assert.Equal(kinds, shop.Select(g => kinds.First(g.name.StartsWith)).Distinct());
                    Engine.Frame();
                    // After a frame, every shop object is hidden during the race and shown once
                    // lunars are enabled.
                    Assert.All(shop, g => Assert.Equal(!race, g.activeSelf));
                    inventory.GiveItemPermanent(Items.LunarTrinket, 2);
                    inventory.GiveItemTemp(Items.LunarTrinket.itemIndex);
                    Exit();
                    // Two permanent trinkets plus one temporary one: leaving the bazaar takes all
                    // three during the race and none otherwise.
                    Assert.Equal(race ? 0 : 3, inventory.GetItemCountEffective(Items.LunarTrinket));
                    Game.Type("enable_lunars");
                    run.BuildDropTable();
                }
            }
            finally
            {
                // Turned on again so that later tests in the collection start with it enabled.
                Main.instance.GetComponentInChildren<LunarShopConfiguration>(true).enabled = true;
            }
        }

        [Fact]
        public void J19_BoughtHiddenTerminalDropsThePickupHandedAlongTheHiddenOnes()
        {
            Hub.StartRun();
            var shop = Spawn<MultiShopController>("TripleShop");
            var pickups = new[] { Items.Syringe, Items.Hoof, Items.Tooth, Items.Crowbar }.Select(Pickup).ToArray();
            var terminals = pickups.Select(_ => Spawn<ShopTerminalBehavior>("MultiShopTerminal", typeof(PurchaseInteraction))).ToArray();
            // The terminals are registered in spawn order, and hidden pickups shift along that
            // order.
            shop.terminalGameObjects = terminals.Select(t => t.gameObject).ToArray();
            for (int i = 0; i < 4; i++)
            {
                terminals[i].serverMultiShopController = shop;
                // Only terminal 1 is shown; the others are hidden.
                terminals[i].SetPickup(new UniquePickup(pickups[i]), i != 1);
            }
            // A, C, D hidden: buying D drops A's pickup; A takes C's, C takes D's, B keeps its own.
            terminals[3].DropPickup();
            Assert.Equal(pickups[0], PickupDropletController.created.Last().pickup.pickupIndex);
            Assert.Equal(new[] { pickups[2], pickups[1], pickups[3] }, terminals.Take(3).Select(t => t.pickup.pickupIndex));
        }
    }
}
