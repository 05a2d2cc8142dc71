/*
 * Drives whole runs against the race hub and checks what the plug-in sends when a run ends: won
 * and lost runs, conceding from the pause menu, and macro blocking in sanctioned races. All tests
 * share the "game" collection, so each one restores what it changes. AsOwnUser switches to a
 * second signed-in user and, in a finally block, puts back the user id, the loadout and the static
 * Lazarus death count. End hooks RunReport.Generate while the ending action runs, so the report is
 * captured. It then polls the hub until a new submission appears and the title screen is back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using BepInEx.Bootstrap;
using RaceServer;
using RoR2;
using RoR2.Stats;
using RoR2.UI;
using RoR2.UI.MainMenu;
using RoR2.UI.SkinControllers;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>J20 run submission, J21 concede, J34 anti-cheat.</summary>
    [Collection("game")]
    public sealed class RunEndTests
    {
        /// <summary>
        /// Looks the race up by lobby code every time it is called, so each poll sees the hub's
        /// current record; First throws if no race has that code.
        /// </summary>
        private static JsonArray Submissions(string code) =>
            Hub.Instance.Races.First(r => (string)r!["lobbyCode"] == code)!["runSubmissions"]!.AsArray();

        /// <summary>Signed in as a user of its own, so its submissions leave the shared user's next
        /// loadout alone.</summary>
        private static void AsOwnUser(Action body)
        {
            Hub.SignIn();
            // Read after the shared user signs in, so the finally block returns to that user's id
            // and loadout even when body fails.
            string userId = Main.UserId.Value;
            int loadout = Main.CurrentLoadout.Value;
            try
            {
                Game.Type("sign_in runend");
                // The console sign-in must visibly change the user id before body runs; otherwise
                // submissions would land on the shared user.
                Assert.True(Engine.RunUntil(() => Main.UserId.Value != userId));
                body();
            }
            finally
            {
                Hub.ToTitle();
                Main.UserId.Value = userId;
                Main.CurrentLoadout.Value = loadout;
                // deathCount is static, so a later test would otherwise start with this test's
                // Lazarus deaths.
                LazarusResurrection.deathCount = 0;
            }
        }

        /// <summary>Ends the run, keeping the report the plug-in returns; waits for the submission
        /// and the title screen.</summary>
        private static (RunReport, JsonNode) End(string code, Action end)
        {
            RunReport report = null;
            On.RoR2.RunReport.hook_Generate keep = (orig, run, ending) => report = orig(run, ending);
            // Counted before the ending, so index before at the end is the first submission this
            // ending added.
            int before = Submissions(code).Count;
            On.RoR2.RunReport.Generate += keep;
            try
            {
                end();
            }
            finally
            {
                // Unhooked in finally so a failing ending leaves no capturing hook behind for
                // later tests.
                On.RoR2.RunReport.Generate -= keep;
            }
            // All three must hold together: a new submission, a main menu controller, and no Run
            // instance.
            Assert.True(Engine.RunUntil(() => Submissions(code).Count > before && MainMenuController.instance && !Run.instance));
            return (report, Submissions(code)[before]);
        }

        private static void Opens(string header)
        {
            Assert.True(Engine.RunUntil(() => SimpleDialogBox.instancesList.Count > 0));
            // Only the first open dialog's header token is compared.
            Assert.Equal(header, SimpleDialogBox.instancesList[0].headerToken.token);
        }

        [Fact]
        public void WonRunIsSubmittedWithPenaltiesAndTheLoadoutAdvances() => AsOwnUser(() =>
        {
            Run run = Hub.StartRun("OPEN1", 1);
            run.ruleBook.ApplyChoice(RuleCatalog.FindChoiceDef("Difficulty.Hard"));
            Engine.Frames(20);
            // Two Lazarus deaths are set just before the ending, after the run has been going for
            // 20 frames.
            LazarusResurrection.deathCount = 2;
            float stopwatch = run.GetRunStopwatch();

            var (report, sent) = End("OPEN1", () => run.BeginGameOver(GameEndingDef.mainEnding));

            // The report's stopwatch must be the time read before the ending plus exactly 600
            // seconds, to three decimals.
            Assert.Equal(stopwatch + 600, report.runStopwatchValue, 3);
            // runTime is sent in milliseconds: for example, a stopwatch of 1234.5678 s must be
            // sent as about 1234568, within 1 ms.
            Assert.Equal(report.runStopwatchValue * 1000.0, (long)sent["runTime"], 1.0);
            Assert.Equal(1, (int)sent["loadoutId"]);
            Assert.Equal(Main.UserId.Value, (string)sent["userId"]);
            Assert.False((bool)sent["didConcede"]);
            Assert.Equal(2, (int)sent["lazarusCount"]);
            // The Difficulty.Hard rule choice must go out as "Monsoon".
            Assert.Equal("Monsoon", (string)sent["difficulty"]);
            Assert.NotEmpty(report.playerInfos);
            // Every player's totalTimeAlive stat must carry the same added time as the report
            // stopwatch.
            Assert.All(report.playerInfos, p => Assert.Equal(report.runStopwatchValue, p.statSheet.fields[(int)StatDef.totalTimeAlive.index].value, 3));
            // Finishing loadout 1 moves the user on to loadout 2.
            Assert.Equal(2, Main.CurrentLoadout.Value);
        });

        [Fact]
        public void LossCountsADeathTheLastLoadoutWrapsAndSubmitRunResends() => AsOwnUser(() =>
        {
            SubmitRun submitRun = Main.instance.GetComponentInChildren<SubmitRun>(true);
            // Nulls the stored submission through reflection so that submit_run has nothing to
            // resend and logs that instead.
            typeof(SubmitRun).GetProperty(nameof(SubmitRun.RunSubmission))!.SetValue(submitRun, null);
            int mark = Game.Mark();
            Game.Type("submit_run");
            Assert.Contains("No run submission found", Game.Since(mark));

            Run run = Hub.StartRun("OPEN1", 3);
            LazarusResurrection.deathCount = 1;
            var (_, sent) = End("OPEN1", () => run.BeginGameOver(GameEndingDef.standardLoss));
            // One death was set before the ending, yet two are sent: the loss itself adds one.
            Assert.Equal(2, (int)sent["lazarusCount"]);
            Assert.Equal(3, (int)sent["loadoutId"]);
            Assert.True((long)sent["runTime"] >= 600_000);
            // Loadout 3 is treated as the last one, so the next loadout wraps back to 1.
            Assert.Equal(1, Main.CurrentLoadout.Value);

            int count = Submissions("OPEN1").Count;
            Game.Type("submit_run");
            Assert.True(Engine.RunUntil(() => Submissions("OPEN1").Count > count));
            // The resend must match the first submission exactly, field for field.
            Assert.Equal(sent.ToJsonString(), Submissions("OPEN1")[count]!.ToJsonString());
        });

        [Fact]
        public void ConcedeInAnOpenRaceEndsTheRunAsAConcededLoss() => AsOwnUser(() =>
        {
            Hub.StartRun("OPEN1", 2);
            Game.Type("key Escape");
            var pause = UnityEngine.Object.FindObjectOfType<PauseScreenController>();
            Assert.True(pause);
            // The Concede Button must share a parent with the pause screen's skinned button, so it
            // sits among the pause menu buttons.
            Assert.Equal(pause.GetComponentInChildren<ButtonSkinController>().transform.parent, GameObject.Find("Concede Button").transform.parent);

            Game.Type("click \"Concede Button\"");
            Opens("Are you sure?");
            var (report, sent) = End("OPEN1", () => Game.Type("click Yes"));

            Assert.True((bool)sent["didConcede"]);
            // No Lazarus death is counted for a concede.
            Assert.Equal(0, (int)sent["lazarusCount"]);
            Assert.False(report.gameEnding.isWin || report.gameEnding.showCredits);
            // A concede ending is neither a win nor a credits ending, and it gives no lunar coins.
            Assert.Equal(0u, report.gameEnding.lunarCoinReward);
        });

        [Fact]
        public void ConcedeInASanctionedRaceNeedsATimeForTheLoadout()
        {
            // A loadout nobody has submitted yet.
            int loadout = Enumerable.Range(1, 2).First(id => Submissions("SANC1").All(s => (int)s!["loadoutId"] != id));
            int saved = Main.CurrentLoadout.Value;
            try
            {
                JoinSanctioned(loadout);
                Game.Type("click ReadyButton");
                Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
                Game.Type("key Escape");
                Game.Type("click \"Concede Button\"");
                // With no submitted time for this loadout, the concede is refused with this dialog
                // instead of a confirmation.
                Opens("No times submitted");

                // A click while the dialog is open fetches the race but opens nothing more.
                int mark = Game.Mark();
                Game.Type("click \"Concede Button\"");
                Assert.True(Engine.RunUntil(() => Game.Since(mark).Contains("Updated race data fetched")));
                Assert.Single(SimpleDialogBox.instancesList);
                Game.Type("click Cancel");
                Assert.Empty(SimpleDialogBox.instancesList);

                using var http = new HttpClient();
                // Submits a rival time for the same loadout straight to the hub API. Completion is
                // polled with RunUntil so that game frames keep running.
                var put = http.PutAsync(RaceHub.ApiUrl + "race/SANC1/submitRun", new StringContent($"{{\"userId\":\"rival\",\"loadoutId\":{loadout},\"runTime\":1000}}"));
                Assert.True(Engine.RunUntil(() => put.IsCompleted));
                put.Result.EnsureSuccessStatusCode();
                Game.Type("click \"Concede Button\"");
                // Once a time exists for the loadout, the same click asks for confirmation.
                Opens("Are you sure?");
            }
            finally
            {
                Hub.ToTitle();
                Main.CurrentLoadout.Value = saved;
            }
        }

        private static void JoinSanctioned(int loadout)
        {
            Hub.ToTitle();
            Hub.SignIn();
            // The loadout is set before joining, so the pre-game lobby starts with it.
            Game.Type($"set_loadout {loadout}");
            Game.Type("join_race SANC1 0 hunter2");
            // Waits for the pre-game lobby and for the loadout handler to report SANC1 as its
            // race.
            Assert.True(Engine.RunUntil(() => PreGameController.instance && LoadoutHandler.Instance.Race?.LobbyCode == "SANC1"));
        }

        [Fact]
        public void MacrosRunOnlyOutsideSanctionedRacesAndAreLeftAloneWithoutDebugToolkit()
        {
            const string guid = "iHarbHD.DebugToolkit";
            AntiCheat antiCheat = Main.instance.GetComponentInChildren<AntiCheat>(true);
            // The plug-in table entry is kept so that the finally block can put it back.
            var debugToolkit = Chainloader.PluginInfos[guid];
            int saved = Main.CurrentLoadout.Value;
            try
            {
                Game.Type("macro_bind F12 \"set_loadout 3\"");
                Hub.Join("OPEN1", 1);
                Game.Type("key F12");
                // In an open race the bound macro runs and sets loadout 3.
                Assert.Equal(3, Main.CurrentLoadout.Value);

                JoinSanctioned(1);
                Game.Type("key F12");
                // In a sanctioned race the same key leaves the loadout at 1.
                Assert.Equal(1, Main.CurrentLoadout.Value);

                antiCheat.enabled = false;
                Chainloader.PluginInfos.Remove(guid);
                // The anti-cheat component is off while the entry is removed and is enabled again
                // afterwards; the finally block uses the same order.
                antiCheat.enabled = true;
                Game.Type("key F12");
                // With the debug-toolkit plug-in entry gone, the macro runs even in the sanctioned
                // race.
                Assert.Equal(3, Main.CurrentLoadout.Value);
            }
            finally
            {
                antiCheat.enabled = false;
                Chainloader.PluginInfos[guid] = debugToolkit;
                antiCheat.enabled = true;
                // Binding F12 with no command leaves later tests without this macro.
                Game.Type("macro_bind F12");
                Main.CurrentLoadout.Value = saved;
                Hub.ToTitle();
            }
        }
    }
}
