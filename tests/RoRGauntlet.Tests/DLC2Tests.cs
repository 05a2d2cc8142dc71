/*
 * Tests the plug-in's DLC2 changes in a race run started through Hub: stage groups extended with
 * extra scenes, the Halcyonite shrine and colossus portal, the storm pickup picker, and repeatable
 * chest drops and sale-star rolls. The helpers read the plug-in's private static per-stage streams
 * by reflection and work on copies, so a test can predict the next draw without moving the real
 * stream, then compare states after the game acts. Disabling the gauntlet must restore the game's
 * own groups and portal, and enabling it must extend them again.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class DLC2Tests
    {
        private static T Load<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        /// <summary>A copy of the plug-in's per-stage stream ("stageRng" or "itemRng") as it stands.</summary>
        private static Xoroshiro128Plus Stream(string name) =>
            new Xoroshiro128Plus((Xoroshiro128Plus)typeof(DLC2).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

        /// <summary>
        /// Streams are compared by both state words, which fix every later draw, not by reference.
        /// </summary>
        private static void AssertSame(Xoroshiro128Plus expected, Xoroshiro128Plus actual) => Assert.Equal((expected.state0, expected.state1), (actual.state0, actual.state1));

        /// <summary>
        /// Only the three tier weights are set; everything else keeps the table's defaults.
        /// </summary>
        private static BasicPickupDropTable Table(float tier1, float tier2, float tier3)
        {
            var table = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            (table.tier1Weight, table.tier2Weight, table.tier3Weight) = (tier1, tier2, tier3);
            return table;
        }

        /// <summary>The player's master, holding its inventory as the game's master does once awake.</summary>
        private static CharacterMaster Player()
        {
            CharacterMaster master = PlayerCharacterMasterController.instances[0].master;
            // The inventory is linked only while the field is still unset, so repeated calls keep
            // the same inventory.
            if (!master.inventory) master.inventory = master.GetComponent<Inventory>();
            return master;
        }

        /// <summary>
        /// Reads the collection asset on every call, so the result shows whether the groups are
        /// extended at that moment.
        /// </summary>
        private static string[] Group(string name) =>
            Load<SceneCollection>($"RoR2/Base/SceneGroups/{name}.asset")._sceneEntries.Select(e => e.sceneDef.cachedName).ToArray();

        [Fact]
        public void J32_StagesPortalsShrinesFlagAndStormPickerInARaceRun()
        {
            // The asserts that follow check what starting the race run has already applied, before
            // any stage is played.
            Run run = Hub.StartRun("OPEN1", 2);
            Assert.True(run.GetEventFlag("FalseSonBossComplete"));
            Assert.Contains("lemuriantemple", Group("sgStage2"));
            Assert.Contains("habitat", Group("sgStage3"));
            Assert.Contains("habitatfall", Group("loopSgStage3"));

            // A drained shrine on the first stage opens the colossus portal with the storm's words;
            // its rng comes from the stage's stream as it starts and draining keeps it.
            Assert.Equal(1, Stage.instance.sceneDef.stageOrder);
            // expected is seeded from the next value of a copy of stageRng, so the real stream
            // does not move. The shrine's rng must equal expected after one frame, which shows it
            // was seeded from that same draw.
            var expected = new Xoroshiro128Plus(Stream("stageRng").nextUlong);
            GameObject shrine = Object.Instantiate(Load<GameObject>("RoR2/DLC2/ShrineHalcyonite.prefab"));
            Engine.Frame();
            var halcyonite = shrine.GetComponent<HalcyoniteShrineInteractable>();
            // treasure copies the run's treasure stream before the drain, to show that draining
            // draws nothing from it.
            Xoroshiro128Plus rng = halcyonite.rng, treasure = new Xoroshiro128Plus(run.treasureRng);
            AssertSame(expected, rng);
            Assert.True(shrine.transform.Find("StormPortalIndicator").gameObject.activeSelf);
            // Only messages recorded after this mark are searched for the storm portal's open
            // text.
            int mark = Game.Mark();
            halcyonite.DrainConditionMet();
            Assert.Same(rng, halcyonite.rng);
            AssertSame(expected, rng);
            AssertSame(treasure, run.treasureRng);
            Assert.Contains("PORTAL_STORM_OPEN", Game.Since(mark));

            // Called only so the player's inventory is linked before the portal moves the run on.
            Player();
            // The portal leads to the run's next stage, not to its own alternate one.
            GameObject.Find("PortalColossus(Clone)").GetComponent<SceneExitController>().Begin();
            Engine.Frame();
            Assert.Equal("foggyswamp", Stage.instance.sceneDef.cachedName);

            // Asks for three options from tiers 1 and 2, plus the tier-3 storm table, with the
            // fixed seed 7 so the result repeats. The result must hold five distinct pickups.
            PickupPickerController.Option[] options = PickupPickerController.GenerateOptionsFromDropTablePlusForcedStorm(3, Table(1, 1, 0), Table(0, 0, 1), new Xoroshiro128Plus(7));
            Assert.Equal(5, options.Select(o => o.pickup).Distinct().Count());

            // Switched off, the groups and the portal are as the game made them; on again, extended.
            Main.instance.DisableGauntlet();
            Assert.DoesNotContain("lemuriantemple", Group("sgStage2"));
            Assert.DoesNotContain("habitat", Group("sgStage3"));
            Assert.DoesNotContain("habitatfall", Group("loopSgStage3"));
            // With the gauntlet off, the portal prefab's isAlternatePath is true again, which is
            // the game's own setting.
            Assert.True(Load<GameObject>("RoR2/DLC2/PortalColossus.prefab").GetComponent<SceneExitController>().isAlternatePath);
            Main.instance.EnableGauntlet();
            // Re-extension may take some frames, so RunUntil waits for the scene to reappear
            // instead of checking at once.
            Assert.True(Engine.RunUntil(() => Group("sgStage2").Contains("lemuriantemple")));
        }

        /// <summary>Chests drop from the stage's item stream, which a chest advances once per extra
        /// drop; a sale star's roll draws once from the stage's stream, but only on a compatible chest.</summary>
        [Fact]
        public void J32_ChestsAndSaleStarRollsRepeatForTheSeed()
        {
            // Each call starts a new run with the same loadout and seed text, opens twelve chests
            // and returns the pickups dropped, in order.
            List<UniquePickup> OpenChests()
            {
                Hub.StartRun("OPEN1", 2);
                CharacterMaster master = Player();
                // The loop waits for the body to exist, because the interactor that opens the
                // chests is added to the body.
                Assert.True(Engine.RunUntil(() => master.GetBody()));
                master.inventory.GiveItemPermanent(DLC2Content.Items.LowerPricedChests);
                master.luck = 1;
                Interactor activator = master.GetBody().gameObject.AddComponent<Interactor>();
                BasicPickupDropTable table = Table(1, 1, 0);
                var chests = Enumerable.Range(0, 12).Select(_ => new GameObject("Chest1", typeof(PurchaseInteraction), typeof(ChestBehavior))).ToArray();
                Engine.Frame();
                int first = PickupDropletController.created.Count, extra = 0;
                for (int i = 0; i < chests.Length; i++)
                {
                    var chest = chests[i].GetComponent<ChestBehavior>();
                    var purchase = chests[i].GetComponent<PurchaseInteraction>();
                    chest.dropTable = table;
                    // Chests 3, 7 and 11 are not sale-star compatible, so both the rolling and the
                    // non-rolling path are covered.
                    purchase.saleStarCompatible = i % 4 != 3;
                    // Both copies are taken just before opening. stage predicts the sale-star
                    // roll, and item is stepped once per extra drop to match the plug-in's stream
                    // afterwards.
                    Xoroshiro128Plus stage = Stream("stageRng"), item = Stream("itemRng");
                    // The prediction draws one value from the stage copy, seeds a fresh generator
                    // with it and tests nextNormalizedFloat * 100 < 51; for example, 0.3 gives 30,
                    // a hit and two drops. Because && short-circuits, the copy moves only for
                    // compatible chests, and the next assert requires the real stream to match
                    // exactly.
                    bool roll = purchase.saleStarCompatible && new Xoroshiro128Plus(stage.nextUlong).nextNormalizedFloat * 100f < 51f;
                    purchase.OnInteractionBegin(activator);
                    Assert.Equal(roll ? 2 : 1, chest.dropCount);
                    AssertSame(stage, Stream("stageRng"));
                    // d starts at 1, so a single-drop chest leaves the copy unchanged and a
                    // two-drop chest steps it once.
                    for (int d = 1; d < chest.dropCount; d++) item.Next();
                    AssertSame(item, Stream("itemRng"));
                    extra += chest.dropCount - 1;
                }
                // At least one sale star must have hit, or the extra-drop path went untested.
                // Every drop, one per chest plus the extras, must then have made one droplet.
                Assert.True(extra > 0);
                Assert.Equal(chests.Length + extra, PickupDropletController.created.Count - first);
                return PickupDropletController.created.Skip(first).Select(d => d.pickup).ToList();
            }

            // Two fresh runs with the same seed must give the same pickups in the same order.
            Assert.Equal(OpenChests(), OpenChests());
        }
    }
}
