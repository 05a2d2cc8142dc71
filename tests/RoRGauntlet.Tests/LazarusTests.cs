/*
 * Checks revival on death in a live run. A second player is added, both players are killed, and
 * the test checks where they come back, with the wings item, immunity, the normal body state and a
 * longer shown timer. It also checks how the death count changes when a stage ends. The wings
 * item's catalog entry is checked, along with display rules that are built in code and need no
 * asset address, and that a missing asset folder only logs a failure. Runs are left through the
 * title screen and the static death count is zeroed in finally blocks, since both outlive a test.
 */
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so they can share one game instance and
    /// its global state.
    /// </summary>
    [Collection("game")]
    public sealed class LazarusTests
    {
        /// <summary>A second player joins the run, as the game adds one, with a body at the spawn point.</summary>
        private static CharacterMaster AddPlayer()
        {
            // The first master prefab with a player controller is the template. DontDestroyOnLoad
            // keeps the copy through scene loads, and two frames let the respawned body appear.
            var master = Object.Instantiate(MasterCatalog.allMasters.First(m => m.GetComponent<PlayerCharacterMasterController>()));
            Object.DontDestroyOnLoad(master.gameObject);
            master.bodyPrefab = SurvivorCatalog.allSurvivorDefs[0].bodyPrefab;
            master.Respawn(Vector3.zero, Quaternion.identity);
            Engine.Frames(2);
            return master;
        }

        private static void Kill(CharacterMaster master, Vector3 spot, bool unsafeArea = false)
        {
            // The body is moved before the death call so the death happens at the given spot.
            // Three frames let the revival handling run.
            master.GetBody().transform.position = spot;
            master.OnBodyDeath(master.GetBody(), unsafeArea);
            Engine.Frames(3);
        }

        [Fact]
        public void J22_EveryPlayerDeadIsRevivedWithWingsImmunityAndPenalty()
        {
            Run run = Hub.StartRun();
            try
            {
                CharacterMaster first = PlayerCharacterMasterController.instances[0].master, second = AddPlayer();
                Kill(first, new Vector3(-20, 0, -20));
                // Closest to the teleporter's node, where no character may spawn.
                var spot = new Vector3(3, 0, 2);
                Kill(second, spot);
                // RunUntil waits until both players have a body again. The extra frame lets their
                // positions settle before they are read.
                Assert.True(Engine.RunUntil(() => first.GetBody() && second.GetBody()));
                Engine.Frame();
                Assert.Equal(spot, second.GetBody().transform.position);
                Assert.Equal(new Vector3(10, 0, 0), first.GetBody().transform.position);
                foreach (CharacterMaster master in new[] { first, second })
                {
                    Assert.Equal(1, master.inventory.GetItemCountPermanent(LazarusWings.lazarusWingsItemDef));
                    Assert.True(master.GetBody().HasBuff(RoR2Content.Buffs.Immune));
                    Assert.IsType<GenericCharacterMain>(master.GetBody().GetComponent<EntityStateMachine>().state);
                    Assert.Equal("Chest", master.GetBody().GetComponentInChildren<ItemDisplay>().transform.parent.name);
                }
                Assert.Equal(2, LazarusResurrection.deathCount);
                // The shown timer leads the stopwatch by 600 seconds with two deaths counted. The
                // last argument compares the two values to three decimal places.
                Assert.Equal(run.GetRunStopwatch() + 600, Object.FindObjectOfType<RunTimerUIController>().runStopwatchTimerTextController.seconds, 3);
                Engine.Frames(260);
                Assert.False(first.GetBody().HasBuff(RoR2Content.Buffs.Immune));

                // The second player is disconnected before the exit begins. After the exit, the
                // count is 1 and the stage's game-over check runs on a 1.5 second timer.
                second.playerCharacterMasterController.isConnected = false;
                GameObject.Find("Teleporter1").GetComponent<SceneExitController>().Begin();
                Engine.Frames(2);
                Assert.Equal(1, LazarusResurrection.deathCount);
                Assert.Equal(1.5f, Stage.instance.gameOverCheckTimerDuration);
            }
            finally
            {
                Hub.ToTitle();
                LazarusResurrection.deathCount = 0;
            }
        }

        [Fact]
        public void J22_UnsafeAreaDeathRevivesAtASafeNodeAndPlayersNeverShareOne()
        {
            Hub.StartRun();
            try
            {
                CharacterMaster first = PlayerCharacterMasterController.instances[0].master, second = AddPlayer();
                Kill(first, new Vector3(-20, 0, -20));
                // A death in an unsafe area far below the map sends the revival to a safe ground
                // node instead of the death spot.
                Kill(second, new Vector3(14, -500, 6), unsafeArea: true);
                Assert.True(Engine.RunUntil(() => first.GetBody() && second.GetBody()));
                // The safe destination is the ground node closest to the fall; the one who fell
                // takes a free node next to it.
                Assert.Equal(new Vector3(10, 0, 10), first.GetBody().transform.position);
                Assert.Equal(10, Vector3.Distance(first.GetBody().transform.position, second.GetBody().transform.position), 3);
                Assert.Equal(0, second.GetBody().transform.position.y);
            }
            finally
            {
                Hub.ToTitle();
                LazarusResurrection.deathCount = 0;
            }
        }

        [Fact]
        public void J23_LazarusWingsIsRegisteredWithDisplayRulesThatNeedNoAddress()
        {
            ItemDef def = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("LazarusWings"));
            Assert.Equal((ItemTier.NoTier, false, "Lazarus Wings"), (def.tier, def.canRemove, def.nameToken));
            Assert.StartsWith("Adds a <style=cIsUtility>5 minute</style>", def.descriptionToken);
            Assert.StartsWith("The resurrection is a never-ending cycle", def.loreToken);
            // Including inactive children finds the model on every body prefab. The Unity truth
            // test drops prefabs with no CharacterModel, and a group with null rules means that
            // model has no wings display.
            CharacterModel[] models = ContentManager.bodyPrefabs.Select(b => b.GetComponentInChildren<CharacterModel>(true))
                .Where(m => m && m.itemDisplayRuleSet.FindDisplayRuleGroup(def).rules != null).ToArray();
            Assert.Equal(13, models.Length);

            GameObject body = Object.Instantiate(models.First(m => m.name == "mdlTreebot").body.gameObject);
            CharacterModel model = body.GetComponentInChildren<CharacterModel>();
            // The group is instantiated straight from the rule set with no equipment, which shows
            // the wings display is built without loading anything by address.
            model.InstantiateDisplayRuleGroup(model.itemDisplayRuleSet.FindDisplayRuleGroup(def), def.itemIndex, EquipmentIndex.None);
            Transform wings = body.GetComponentInChildren<ItemDisplay>().transform;
            Assert.Equal(("HeadBase", new Vector3(0.02836f, -1.29261f, 0.70876f)), (wings.parent.name, wings.localPosition));
            Object.Destroy(body);
        }

        [Fact]
        public void J24_AssetsComeFromBesideTheDllAndLoadingGoesOnWithoutThem()
        {
            // Since(0) is the whole log from start-up, where the missing effect was reported. The
            // resurrection component was still added.
            Assert.Contains("lazarusResurrectionEffect is not valid.", Game.Since(0));
            Assert.NotNull(Main.instance.GetComponent<LazarusResurrection>());
            int mark = Game.Mark();
            // A DLL path in a folder that holds no assets makes population fail. The call logs the
            // failure instead of throwing, so the test carries on.
            Assets.Initialize(Path.Combine(Path.GetTempPath(), "no-assets", "RoRGauntlet.dll"));
            Assert.Contains("Failed to populate assets", Game.Since(mark));
        }
    }
}
