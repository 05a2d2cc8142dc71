/*
 * Exercises the pre-game lobby of a race. It covers the loadout and difficulty console commands,
 * which survivor icons the character bar shows, and what clicking one sets. It also covers the
 * rules a run starts with, taken from the chosen loadout, the configured difficulty and the owned
 * expansions. Start joins a lobby, clicks the icon for a loadout and waits for the run, and Choice
 * reads back the run's rule book. Each test restores any config value it changed.
 */
using System.IO;
using System.Linq;
using RoR2;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using RoR2.UI;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so the default
    /// difficulty is swapped in and restored around every test.
    /// </summary>
    [Collection("game")]
    public sealed class LobbyTests : System.IDisposable
    {
        // The game's own difficulty is Normal here, so that a forced one shows.
        private readonly RuleDef _difficulty = RuleCatalog.FindRuleDef("Difficulty");
        /// <summary>
        /// The game's own default choice, saved so Dispose can put it back.
        /// </summary>
        private readonly int _gameDifficulty;

        public LobbyTests()
        {
            _gameDifficulty = _difficulty.defaultChoiceIndex;
            _difficulty.defaultChoiceIndex = (int)DifficultyIndex.Normal;
        }

        public void Dispose() => _difficulty.defaultChoiceIndex = _gameDifficulty;

        /// <summary>
        /// Returns the local name of the choice the run's rule book holds for the rule with that
        /// global name, such as "Eclipse8" for Difficulty.
        /// </summary>
        private static string Choice(Run run, string rule) => run.ruleBook.GetRuleChoice(RuleCatalog.FindRuleDef(rule)).localName;

        /// <summary>In OPEN1's lobby (huntress, commando, loader), picks the loadout's icon and starts its run.</summary>
        private static Run Start(int loadout)
        {
            Assert.True(Engine.RunUntil(() => GameObject.Find("SurvivorIcon0")));
            // Icons are numbered from 0 and loadouts from 1, so loadout 1 clicks SurvivorIcon0.
            Game.Type($"click SurvivorIcon{loadout - 1}");
            Game.Type("click ReadyButton");
            Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
            return Run.instance;
        }

        [Fact]
        public void J11_LoadoutCommandsSetAndAdvanceUpToTheLastAndSaveAValidDifficulty()
        {
            Hub.Join("OPEN1");
            try
            {
                Game.Type("set_loadout 2");
                Assert.Equal(2, Main.CurrentLoadout.Value);
                Game.Type("next_loadout");
                Assert.Equal(3, Main.CurrentLoadout.Value);
                Game.Type("next_loadout");
                // The loadout is already at 3, the last one, so next_loadout leaves it there.
                Assert.Equal(3, Main.CurrentLoadout.Value);

                Game.Type("set_difficulty Eclipse3");
                Assert.Contains("Race Difficulty = Eclipse3", File.ReadAllText("BepInEx/config/BelviDor.RoRGauntlet.cfg"));
                // An unknown difficulty name is rejected and the saved value stays Eclipse3.
                Game.Type("set_difficulty Foo");
                Assert.Equal("Eclipse3", Main.DifficultySelect.Value);

                int mark = Game.Mark();
                Game.Type("list_name_tokens");
                string output = Game.Since(mark);
                Assert.All(SurvivorCatalog.allSurvivorDefs, s => Assert.Contains(s.displayNameToken, output));
            }
            finally
            {
                Main.DifficultySelect.Value = "Eclipse8";
                Main.CurrentLoadout.Value = 1;
            }
        }

        [Fact]
        public void J12_LobbyShowsTheRaceSurvivorsAndPickingOneSetsItsLoadoutAndSkills()
        {
            Hub.Join("OPEN1");
            // ScrollableLobbyUI's part gathers after the bar has built its icons.
            Assert.True(Engine.RunUntil(() => Object.FindObjectOfType<ScrollableLobbyUI.CharacterSelectBarControllerExtra>()?.survivorCount > 0));
            var bar = Object.FindObjectOfType<CharacterSelectBarController>();
            string[] race = { "Huntress", "Commando", "Loader" };
            Assert.Equal(race, bar.survivorIconControllers.elements.Select(i => i.survivorDef.cachedName));
            Assert.Equal(race, bar.GetComponent<ScrollableLobbyUI.CharacterSelectBarControllerExtra>().gatheredSurvivors.Select(s => s.cachedName));

            // Commando's slots hold 2, 2, 1, 2 variants; loadout 2's skills are 1, 0, 1.
            BodyIndex commando = BodyCatalog.FindBodyIndex(bar.survivorIconControllers.elements[1].survivorDef.bodyPrefab);
            var skills = bar.currentLocalUser.userProfile.loadout.bodyLoadoutManager;
            // Variant 7 is beyond every slot's variant count, so the click must rewrite all four
            // slots. The loadout's 1, 0, 1 go to the two-variant slots and the one-variant slot
            // gets 0, which gives 1, 0, 0, 1.
            for (int slot = 0; slot < 4; slot++) skills.SetSkillVariant(commando, slot, 7);
            Game.Type("click SurvivorIcon1");
            // Clicking the second icon, Commando, makes loadout 2 current.
            Assert.Equal(2, Main.CurrentLoadout.Value);
            Assert.Equal(new uint[] { 1, 0, 0, 1 }, Enumerable.Range(0, 4).Select(slot => skills.GetSkillVariant(commando, slot)));
            Assert.Equal("Commando", PreGameController.instance.pickedSurvivor.cachedName);

            var panel = Object.FindObjectOfType<LoadoutPanelController>();
            // There is one row per skill slot. Every button is flagged isWip, and no choice is
            // listed as unavailable.
            Assert.Equal(4, panel.rows.Count);
            Assert.All(panel.rows.SelectMany(r => r.buttons), b => Assert.True(b.isWip));
            Assert.Empty(PreGameController.instance.unavailableChoices);

            // Opened at loadout 3, the lobby picks that icon itself, once, and shows its body.
            Game.Type("set_loadout 3");
            // Hosting again with loadout 3 current makes the lobby pick Loader's icon by itself,
            // and the loadout panel switches to that body.
            Game.Type("host 0");
            Assert.True(Engine.RunUntil(() => PreGameController.instance.pickedSurvivor?.cachedName == "Loader"));
            Assert.Equal(BodyCatalog.FindBodyIndex(PreGameController.instance.pickedSurvivor.bodyPrefab), Object.FindObjectOfType<LoadoutPanelController>().bodyIndex);
        }

        [Fact]
        public void J12_EachIconSetsItsOwnLoadoutWhenASurvivorIsMissingAndNoneWithoutARace()
        {
            // Returns null until a character bar exists, so the waits below poll until the bar has
            // been rebuilt.
            static string[] Icons() => Object.FindObjectOfType<CharacterSelectBarController>()?.survivorIconControllers.elements.Select(i => i.survivorDef.cachedName).ToArray();
            try
            {
                Hub.Join("OPEN1");
                // A survivor name that matches no catalog entry drops that icon, leaving Commando
                // and Loader. Each remaining icon keeps its own loadout number, so clicking
                // Commando gives 2, not 1.
                LoadoutHandler.Instance.GetLoadout(1).Survivor = "Nobody";
                Game.Type("host 0");
                Assert.True(Engine.RunUntil(() => Icons()?.SequenceEqual(new[] { "Commando", "Loader" }) == true));
                Game.Type("click SurvivorIcon0");
                Assert.Equal(2, Main.CurrentLoadout.Value);
                Assert.Equal("Commando", PreGameController.instance.pickedSurvivor.cachedName);

                // With no race registered, the bar shows every survivor and clicking one sets no
                // loadout, so the value stays at the 2 set above.
                LoadoutHandler.Instance.RegisterRace(null);
                Game.Type("host 0");
                Assert.True(Engine.RunUntil(() => Icons()?.Length == SurvivorCatalog.allSurvivorDefs.Count()));
                Game.Type("click SurvivorIcon2");
                Assert.Equal(2, Main.CurrentLoadout.Value);
            }
            finally
            {
                Main.CurrentLoadout.Value = 1;
            }
        }

        [Fact]
        public void J13_RunStartsWithTheDifficultyPageDieOffAndTheLoadoutsExpansionsAndArtifacts()
        {
            // Loadout 1: expansions on, off, on; no artifacts.
            Hub.Join("OPEN1");
            Run run = Start(1);
            Assert.Equal("Eclipse8", Choice(run, "Difficulty"));
            Assert.Equal("Off", Choice(run, "Items.PageDie"));
            Assert.Equal(new[] { "On", "Off", "On" }, ExpansionCatalog.expansionDefs.Select(e => Choice(run, e.enabledChoice.ruleDef.globalName)));
            Assert.All(ArtifactCatalog.artifactDefs, a => Assert.Equal("Off", Choice(run, "Artifacts." + a.cachedName)));

            // A fresh unlockable counts as unlocked for everyone, yet none can be granted during
            // the run.
            var unlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            Assert.True(run.IsUnlockableUnlocked(unlockable));
            Assert.True(run.DoesEveryoneHaveThisUnlockableUnlocked(unlockable));
            Assert.False(run.CanUnlockableBeGrantedThisRun(unlockable));
        }

        [Fact]
        public void J13_AnyForcesNoDifficultyAndAnExpansionNoOneOwnsStaysOff()
        {
            // Loadout 2: every expansion on, Command; Devotion needs the first expansion. No
            // expansion is owned, as in the host example.
            var owned = EntitlementManager.networkUserEntitlementTracker.owned;
            // ToArray copies the owned set before it is cleared, so the finally block can add the
            // same entitlements back.
            EntitlementDef[] bought = owned.ToArray();
            Main.DifficultySelect.Value = "Any";
            owned.Clear();
            try
            {
                Hub.Join("OPEN1");
                LoadoutHandler.Instance.GetLoadout(2).Artifacts.Add("Devotion");
                int mark = Game.Mark();
                Run run = Start(2);

                // With Any, no difficulty is forced, and the run takes the default Normal set by
                // the constructor.
                Assert.Equal("Normal", Choice(run, "Difficulty"));
                Assert.All(ExpansionCatalog.expansionDefs, e => Assert.Equal("Off", Choice(run, e.enabledChoice.ruleDef.globalName)));
                Assert.Equal("On", Choice(run, "Artifacts.Command"));
                // Devotion is in the loadout but stays off, because the expansion it needs is off.
                Assert.Equal("Off", Choice(run, "Artifacts.Devotion"));
                // Splitting on the message gives one more piece than there are occurrences, so
                // subtracting one counts four logged warnings.
                Assert.Equal(4, Game.Since(mark).Split("Missing entitlement for required expansion.").Length - 1);
            }
            finally
            {
                Main.DifficultySelect.Value = "Eclipse8";
                owned.UnionWith(bought);
            }
        }

        [Fact]
        public void J13_ALoadoutNumberMatchingNoLoadoutStartsARunWithoutTheLoadoutsRules()
        {
            try
            {
                Hub.Join("OPEN1");
                // Loadout 9 matches no loadout. Ready is clicked without picking an icon, so the
                // run gets the configured difficulty and no artifacts.
                Game.Type("set_loadout 9");
                Game.Type("click ReadyButton");
                Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
                Assert.Equal("Eclipse8", Choice(Run.instance, "Difficulty"));
                Assert.All(ArtifactCatalog.artifactDefs, a => Assert.Equal("Off", Choice(Run.instance, "Artifacts." + a.cachedName)));
            }
            finally
            {
                Main.CurrentLoadout.Value = 1;
            }
        }
    }
}
