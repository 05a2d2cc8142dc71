/*
 * Checks that item-giving mechanics draw from seeded streams, so a loadout's run repeats them
 * exactly. Each scenario is played twice from a fresh Start and the results are compared; some
 * scenarios add unrelated activity in between to show it has no effect. Drops collects the
 * droplets one action creates, Table builds a drop table with only the tier-1 weight set, and
 * Recycle requires that recycling never moves the run's treasure stream. The last test continues
 * runs from save files and compares every stage stream with a run that was never interrupted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Items = RoR2.RoR2Content.Items;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class SeededTests
    {
        private static CharacterMaster Player => PlayerCharacterMasterController.instances[0].master;

        private static T New<T>(string name) where T : Component => new GameObject(name, typeof(T)).GetComponent<T>();

        private static ItemTier Tier(PickupIndex pickup) => PickupCatalog.GetPickupDef(pickup).itemTier;

        // Loadout 1 of OPEN1, once the plug-in's after-start setup has run.
        private static void Start()
        {
            Hub.StartRun();
            Engine.Frames(2);
        }

        private static void Exit()
        {
            Stage stage = Stage.instance;
            GameObject.Find("Teleporter1").GetComponent<SceneExitController>().Begin();
            Engine.Frames(2);
            // Two frames after Begin a new Stage instance must exist; otherwise the exit did not
            // happen.
            Assert.NotEqual(stage, Stage.instance);
        }

        private static List<PickupIndex> Drops(Action act)
        {
            int count = PickupDropletController.created.Count;
            act();
            // Only droplets created during act are returned, in creation order.
            return PickupDropletController.created.Skip(count).Select(d => d.pickup.pickupIndex).ToList();
        }

        private static BasicPickupDropTable Table()
        {
            var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            // Only the tier-1 weight is set; the tests rely on this table alone never giving
            // Tier2.
            table.tier1Weight = 1;
            return table;
        }

        // Recycles a pickup; the run's treasure stream must not move.
        private static List<PickupIndex> Recycle()
        {
            var pickup = New<GenericPickupController>("Pickup");
            pickup.pickup = new UniquePickup(PickupCatalog.FindPickupIndex(Items.Syringe.itemIndex));
            var slot = New<EquipmentSlot>("Recycler");
            // The generator and its two state words are both kept, so any draw made on it during
            // recycling would show.
            Xoroshiro128Plus treasure = Run.instance.treasureRng;
            var state = (treasure.state0, treasure.state1);
            var results = new List<PickupIndex> { pickup.pickup.pickupIndex };
            for (int i = 0; i < 5; i++)
            {
                Assert.True(slot.FireRecycle());
                // Every recycle must change the pickup; the list holds the starting Syringe plus
                // five results.
                Assert.NotEqual(results.Last(), pickup.pickup.pickupIndex);
                results.Add(pickup.pickup.pickupIndex);
            }
            Assert.Equal(state, (treasure.state0, treasure.state1));
            return results;
        }

        [Fact]
        public void J26_PrinterTakesScrapFirstAndSplitsItsStreamInThree()
        {
            (List<ItemIndex> taken, Xoroshiro128Plus rng) Pay(ulong seed, int cost, params (ItemDef, int)[] items)
            {
                var inventory = New<Inventory>("Activator");
                foreach (var (item, count) in items) inventory.GiveItemPermanent(item, count);
                CostTypeDef white = CostTypeCatalog.GetCostTypeDef(CostTypeIndex.WhiteItem);
                var context = new CostTypeDef.PayCostContext { rng = new Xoroshiro128Plus(seed), cost = cost, costTypeDef = white, avoidedItemIndex = Items.Syringe.itemIndex, activatorInventory = inventory };
                var results = new CostTypeDef.PayCostResults();
                white.PayCost(context, results);
                return (results.itemsTaken, context.rng);
            }
            var threeDraws = new Xoroshiro128Plus(7);
            // Three Next calls from seed 7 are the expected advance when paying in a run.
            for (int i = 0; i < 3; i++) threeDraws.Next();

            // Without a run the game draws once per item; in a run the stream gives three seeds.
            var scrapAndHoof = new[] { (Items.ScrapWhite, 1), (Items.Hoof, 2) };
            Hub.ToTitle();
            // At the title there is no run, and paying two items must not advance the stream by
            // exactly three.
            Assert.NotEqual(threeDraws.state0, Pay(7, 2, scrapAndHoof).rng.state0);

            Start();
            // Priority scrap, scrap, then others, never the avoided Syringe.
            var items = new[] { (Items.Hoof, 1), (Items.Syringe, 3), (Items.ScrapWhite, 1), (Items.PriorityScrapWhite, 1), (Items.Tooth, 1) };
            List<ItemIndex> taken = Pay(1, 5, items).taken;
            // The same seed must take the same items in the same order.
            Assert.Equal(taken, Pay(1, 5, items).taken);
            Assert.Equal(new[] { Items.PriorityScrapWhite.itemIndex, Items.ScrapWhite.itemIndex }, taken.Take(2));
            // After both scraps come the two others in any order, so they are sorted before
            // comparing; Syringe is never taken despite its three stacks.
            Assert.Equal(new[] { Items.Hoof.itemIndex, Items.Tooth.itemIndex }, taken.Skip(2).OrderBy(i => i));
            // In a run, even a cost of 2 advances the stream by exactly three draws.
            Assert.Equal(threeDraws.state0, Pay(7, 2, scrapAndHoof).rng.state0);
        }

        [Fact]
        public void J27_RecyclerFollowsTheSeedAndLeavesTheTreasureStreamAlone()
        {
            Start();
            List<PickupIndex> first = Recycle();
            // Every entry must be tier 1, the starting Syringe included.
            Assert.All(first, p => Assert.Equal(ItemTier.Tier1, Tier(p)));
            Start();
            Assert.Equal(first, Recycle());
        }

        [Fact]
        public void J28_ChanceDollRollsFromEachShrinesOwnStream()
        {
            Interactor activator = null;
            ShrineChanceBehavior Shrine()
            {
                var shrine = New<ShrineChanceBehavior>("ShrineChance");
                shrine.dropTable = Table();
                return shrine;
            }
            // Adds one stack per use and returns the tiers of the droplets those uses created.
            List<ItemTier> Use(ShrineChanceBehavior shrine, int times) => Drops(() => { for (int i = 0; i < times; i++) shrine.AddShrineStack(activator); }).Select(Tier).ToList();
            List<ItemTier> Play(bool otherShrineFirst)
            {
                Start();
                // Three Chance Doll stacks.
                Player.inventory.GiveItemPermanent(DLC2Content.Items.ExtraShrineItem, 3);
                activator = Player.GetBody().gameObject.AddComponent<Interactor>();
                ShrineChanceBehavior shrine = Shrine(), other = Shrine();
                Engine.Frame();
                // Ten uses of another shrine first must not change this shrine's rolls.
                if (otherShrineFirst) Use(other, 10);
                return Use(shrine, 20);
            }
            List<ItemTier> first = Play(false);
            // Since the table gives no Tier2, any Tier2 here is a Chance Doll upgrade.
            Assert.Contains(ItemTier.Tier2, first);
            Assert.Equal(first, Play(true));

            // Started without an rng: no doll stream, no doll proc.
            ShrineChanceBehavior bare = Shrine();
            // The new shrine's first frame runs with the server marked inactive; its rng is then
            // set by hand so that it can still drop.
            NetworkServer.active = false;
            Engine.Frame();
            NetworkServer.active = true;
            bare.rng = new Xoroshiro128Plus(1);
            int mark = Game.Mark();
            Assert.DoesNotContain(ItemTier.Tier2, Use(bare, 10));
            // Without its doll stream the shrine drops no Tier2 and logs a warning.
            Assert.Contains("is missing Chance Doll RNG provider", Game.Since(mark));
        }

        [Fact]
        public void J29_SonorousWhispersDropsFollowTheSeed()
        {
            List<PickupIndex> Kills()
            {
                Start();
                Player.inventory.GiveItemPermanent(DLC2Content.Items.ItemDropChanceOnKill, 20);
                var manager = New<GlobalEventManager>("GlobalEventManager");
                void Kill(bool elite, bool champion)
                {
                    var victim = New<CharacterBody>("Victim");
                    (victim.isElite, victim.isChampion) = (elite, champion);
                    manager.OnCharacterDeath(new DamageReport { victimBody = victim, attackerBody = Player.GetBody(), attackerMaster = Player, damageInfo = new DamageInfo() });
                }
                // A plain kill drops nothing, and a champion kill drops exactly one.
                Assert.Empty(Drops(() => Kill(false, false)));
                Assert.Single(Drops(() => Kill(false, true)));
                // 16 elite kills, four of which (i = 0, 4, 8, 12) are also champions.
                return Drops(() => { for (int i = 0; i < 16; i++) Kill(true, i % 4 == 0); });
            }
            List<PickupIndex> first = Kills();
            // The range only bounds the outcome; the exact list must repeat on the next line.
            Assert.InRange(first.Count, 5, 15);
            Assert.Equal(first, Kills());
        }

        [Fact]
        public void J30_BenthicBloomTakesAndGivesByTheSeedForPlayersOnly()
        {
            List<(ItemIndex, ItemIndex)> Upgrades(bool withMonster)
            {
                Start();
                Inventory inventory = Player.inventory;
                inventory.GiveItemPermanent(Items.CloverVoid);
                foreach (ItemDef item in new[] { Items.Syringe, Items.Hoof, Items.Tooth, Items.Feather, Items.Infusion })
                    inventory.GiveItemPermanent(item, 2);
                CharacterMaster monster = null;
                if (withMonster)
                {
                    monster = UnityEngine.Object.Instantiate(MasterCatalog.allMasters.First(m => m.name == "LemurianMaster").gameObject).GetComponent<CharacterMaster>();
                    // Kept across scene loads so that the monster's own bloom keeps acting over
                    // all three exits.
                    UnityEngine.Object.DontDestroyOnLoad(monster.gameObject);
                    monster.inventory.GiveItemPermanent(Items.CloverVoid, 3);
                    // The monster gets its own bloom and six Syringes, to show its upgrades do not
                    // draw from the player's stream.
                    monster.inventory.GiveItemPermanent(Items.Syringe, 6);
                }
                var pairs = new List<(ItemIndex, ItemIndex)>();
                for (int stage = 0; stage < 3; stage++)
                {
                    var before = inventory.itemAcquisitionOrder.ToDictionary(i => i, inventory.GetItemCountPermanent);
                    Exit();
                    ItemIndex taken = before.Keys.Single(i => inventory.GetItemCountPermanent(i) < before[i]);
                    // Exactly one item must drop in count and exactly one must rise; an item new
                    // to the inventory counts from 0.
                    ItemIndex given = inventory.itemAcquisitionOrder.Single(i => inventory.GetItemCountPermanent(i) > before.GetValueOrDefault(i));
                    ItemDef from = ItemCatalog.GetItemDef(taken), to = ItemCatalog.GetItemDef(given);
                    // The item taken and the item given must share one of the Damage, Utility or
                    // Healing tags.
                    Assert.Contains(new[] { ItemTag.Damage, ItemTag.Utility, ItemTag.Healing }, t => from.ContainsTag(t) && to.ContainsTag(t));
                    pairs.Add((taken, given));
                }
                if (monster)
                {
                    // At least one of the monster's six Syringes must have been traded.
                    Assert.InRange(monster.inventory.GetItemCountPermanent(Items.Syringe), 0, 5);
                    UnityEngine.Object.DestroyImmediate(monster.gameObject);
                }
                return pairs;
            }
            // The player's trades must be identical with and without the monster.
            Assert.Equal(Upgrades(false), Upgrades(true));
        }

        [Fact]
        public void J31_ALoadedRunGoesOnWithTheSavedStreamsAndQueues()
        {
            BasicPickupDropTable table = Table();
            List<PickupIndex> Play()
            {
                var box = New<ChestBehavior>("Lockbox");
                box.dropTable = table;
                box.dropCount = 3;
                Engine.Frame();
                // Three base drops followed by a recycle chain, so that both streams are advanced.
                return Drops(box.BaseItemDrop).Concat(Recycle()).ToList();
            }
            void Continue()
            {
                Hub.Join("OPEN1");
                Assert.True(Engine.RunUntil(() => GameObject.Find("ContinueButton")));
                Game.Type("click ContinueButton");
                Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
                // Two frames let the continued run finish its start-up before its streams are
                // read.
                Engine.Frames(2);
            }
            const string saveFile = "ProperSave/Saves/save.json";
            // The stage, and its streams as it begins: the game's and the plug-in's.
            string Streams()
            {
                Run run = Run.instance;
                // Reads a non-public field by reflection; with of left null it reads a static
                // field.
                Xoroshiro128Plus Field(Type type, string name, object of = null) => (Xoroshiro128Plus)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(of);
                var rngs = new[] { run.stageRng, run.bossRewardRng, run.treasureRng, run.spawnRng, TeleporterInteraction.instance.rng,
                    Field(typeof(StageRNG), "requestRng", UnityEngine.Object.FindObjectOfType<StageRNG>()), Field(typeof(DLC2), "stageRng"), Field(typeof(DLC2), "itemRng") };
                return Stage.instance.sceneDef.cachedName + string.Concat(rngs.Select(r => $" {r.state0}:{r.state1}"));
            }

            // Stage one moves the lockbox and recycler streams; stage two's save is then loaded.
            Start();
            Play();
            Exit();
            string saved = Stage.instance.sceneDef.cachedName;
            Continue();
            Assert.Equal(saved, Stage.instance.sceneDef.cachedName);
            // Stage 2 of the continued run, as it begins.
            string continuedSaved = Streams();
            Exit();
            string continuedNext = Streams();
            // Play on stage 3 of the continued run.
            List<PickupIndex> loaded = Play();

            Start();
            Play();
            // Without ProperSave a generator puts nothing in the save.
            ulong seed = (ulong)DateTime.UtcNow.Ticks;
            const string properSave = "com.KingEnderBrine.ProperSave";
            // With the save plug-in's entry removed, the generator built next must leave no key in
            // the save.
            Chainloader.PluginInfos.Remove(properSave, out BepInEx.PluginInfo info);
            new OrderedTransformationGenerator<int>(seed, new[] { 1, 2 });
            Chainloader.PluginInfos[properSave] = info;
            // Built with the entry back, so its key must appear in the save written at the next
            // stage.
            new OrderedTransformationGenerator<int>(seed + 1, new[] { 1, 2 });
            Exit();
            // The uninterrupted run reaches stage 2 with exactly the streams the continued run
            // loaded.
            Assert.Equal(continuedSaved, Streams());
            string save = System.IO.File.ReadAllText(saveFile);
            Assert.DoesNotContain($"_queuedTransformations#{seed}\"", save);
            Assert.Contains($"_queuedTransformations#{seed + 1}\"", save);
            Exit();
            Assert.Equal(continuedNext, Streams());
            // Stage 3 gives the same drops and recycle results as the continued run did.
            Assert.Equal(Play(), loaded);

            // A save made in a hidden realm, entered by its portal, loads with the realm's own
            // stage streams and leaves for the stage the run would have gone to.
            Start();
            var portal = New<SceneExitController>("Portal");
            (portal.useRunNextStageScene, portal.destinationScene) = (false, SceneCatalog.GetSceneDefFromSceneName("arena"));
            // A portal into the arena hidden realm from stage 1.
            portal.Begin();
            Engine.Frames(2);
            string realm = Streams();
            save = System.IO.File.ReadAllText(saveFile);
            Exit();
            string after = Streams();
            // Leaving the realm wrote a newer save, so the save read inside the realm is put back
            // before continuing.
            System.IO.File.WriteAllText(saveFile, save);
            Continue();
            Assert.Equal(realm, Streams());
            Exit();
            // After loading, leaving the realm gives the same next-stage streams as leaving it
            // without a reload.
            Assert.Equal(after, Streams());
        }
    }
}
