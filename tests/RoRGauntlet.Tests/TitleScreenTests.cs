/*
 * Tests the title menu. The first test checks the order of the first three buttons and their
 * texts, that the removed buttons are gone, the offline label, and Eclipse8 as the default
 * difficulty. It then checks that clicking the singleplayer button deactivates the gauntlet
 * object. The second test signs out and disables the gauntlet, then expects the Join Race button
 * to re-enable it, sign in as "racer" and host the race for the typed code. It also expects an
 * empty code to rejoin SANC1 and an unknown code to leave the player on the title.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using TMPro;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class TitleScreenTests
    {
        /// <summary>
        /// This is read through Main.instance on every use, so each assertion sees the current
        /// object.
        /// </summary>
        private static GameObject Gauntlet => Main.instance._gauntletGameObject;

        [Fact]
        public void J3_TitleScreenHasJoinRaceAndCodeFieldAndSingleplayerTurnsRacingOff()
        {
            Hub.ToTitle();
            Engine.Frame();
            Transform panel = MainMenuController.instance.mainMenuButtonPanel.transform;
            Assert.Equal(new[] { "GenericMenuButton (Singleplayer)", "JoinRaceButton", "GenericMenuButton (LobbyInput)" },
                Enumerable.Range(0, 3).Select(i => panel.GetChild(i).name));
            GameObject join = panel.GetChild(1).gameObject;
            Assert.Equal("Join Race", join.GetComponent<LanguageTextMeshController>().token);
            Assert.Equal("Enter a lobby code to compete against other players.", join.GetComponent<HGButton>().hoverToken);
            // Passing true includes inactive children, so the placeholder text is found even while
            // it is hidden.
            Assert.Equal("Input Code...", panel.GetChild(2).GetComponentInChildren<TextMeshProUGUI>(true).text);
            foreach (string gone in new[] { "Multiplayer", "Music&More", "Extra Game Mode" })
                Assert.Null(GameObject.Find($"GenericMenuButton ({gone})"));
            Assert.Equal("Play Offline", Language.GetString("TITLE_SINGLEPLAYER"));
            RuleDef difficulty = RuleCatalog.FindRuleDef("Difficulty");
            Assert.Equal(DifficultyIndex.Eclipse8, difficulty.choices[difficulty.defaultChoiceIndex].difficultyIndex);
            try
            {
                Game.Type("click \"GenericMenuButton (Singleplayer)\"");
                Assert.False(Gauntlet.activeSelf);
            }
            finally
            {
                // The gauntlet is re-enabled even if an assertion fails, because other tests
                // expect it to be active.
                Main.instance.EnableGauntlet();
            }
        }

        [Fact]
        public void J4_JoinRaceButtonSignsInJoinsTheTypedOrCurrentRaceAndHosts()
        {
            // Joining changes CurrentLoadout to the race's loadout, as the later assertion shows,
            // so the old value is saved here and put back in finally.
            int loadout = Main.CurrentLoadout.Value;
            try
            {
                Hub.ToTitle();
                Hub.SignIn();
                RaceHubTests.SignOutFully();
                Main.instance.DisableGauntlet();
                Game.Type("type \"GenericMenuButton (LobbyInput)\" OPEN1");
                Game.Type("click JoinRaceButton");
                Assert.True(Gauntlet.activeSelf);
                RaceHubTests.AssertHosted("OPEN1");
                Assert.Equal(RaceHubTests.IdOf("racer"), Main.UserId.Value);
                Assert.Equal(LoadoutHandler.Instance.Race.GetCurrentLoadoutIndex(Main.UserId.Value), Main.CurrentLoadout.Value);

                Hub.ToTitle();
                Game.Type("join_race SANC1 0 hunter2");
                RaceHubTests.AssertHosted("SANC1");
                Hub.ToTitle();
                // With the handler's race cleared, an empty code must still host SANC1, the race
                // joined by join_race just before.
                LoadoutHandler.Instance.RegisterRace(null);
                Game.Type("type \"GenericMenuButton (LobbyInput)\" \"\"");
                Game.Type("click JoinRaceButton");
                RaceHubTests.AssertHosted("SANC1");

                Hub.ToTitle();
                int mark = Game.Mark();
                // NOPE names no race, so the click must fail with "404" and the player must stay
                // on the title.
                Game.Type("type \"GenericMenuButton (LobbyInput)\" NOPE");
                Game.Type("click JoinRaceButton");
                RaceHubTests.AssertStaysOnTitle(mark, "404");
            }
            finally
            {
                Main.CurrentLoadout.Value = loadout;
            }
        }
    }
}
