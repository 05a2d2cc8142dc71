/*
 * Decides whether the current run may be conceded and ends it as a loss. ConcedeGame fetches the
 * race for the lobby code through a coroutine on Main.instance. Unsanctioned races go straight to
 * a confirmation dialog, while sanctioned ones need at least one submission for the current
 * loadout. Confirming calls ActuallyConcedeGame, which closes the pause screen and ends the run.
 */
using Newtonsoft.Json;
using GalmeTor;
using RoRGauntlet;
using RoRGauntlet.Utilities;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoRGauntlet
{
    public sealed class ConcedeService
    {
        private static void ShowConcedeNotAllowed(PauseScreenController pauseScreen)
        {
            SimpleDialogBox dialogBox = SimpleDialogBox.Create();

            dialogBox.headerToken = new SimpleDialogBox.TokenParamsPair("No times submitted");

            string descriptionMessage = "You cannot concede as nobody has submitted a time yet";
            // With no pause screen the text adds a hint for moving the cursor.
            if (pauseScreen is null)
            {
                descriptionMessage += " Use info screen button (usually tab/select) to move cursor.";
            }

            dialogBox.descriptionToken = new SimpleDialogBox.TokenParamsPair(descriptionMessage);

            dialogBox.AddCancelButton("Cancel");
        }

        private static void ShowConcedeConfirmationDialog(PauseScreenController pauseScreen)
        {
            SimpleDialogBox dialogBox = SimpleDialogBox.Create();

            dialogBox.headerToken = new SimpleDialogBox.TokenParamsPair("Are you sure?");

            string descriptionMessage = "Are you sure you want to concede this run?";
            if (pauseScreen is null)
            {
                descriptionMessage += " Use info screen button (usually tab/select) to move cursor.";
            }

            dialogBox.descriptionToken = new SimpleDialogBox.TokenParamsPair(descriptionMessage);

            dialogBox.AddActionButton(() => { ActuallyConcedeGame(pauseScreen); }, "Yes",
                                    true);
            dialogBox.AddCancelButton("Cancel");
        }
        
        private static void ActuallyConcedeGame(PauseScreenController pauseScreen)
        {
            if (pauseScreen)
            {
                UnityEngine.Object.Destroy(pauseScreen.gameObject);
            }

            // ConcedeCheck is true only while the report is generated and the run-end command
            // runs, so code reading it during those calls sees a concede in progress.
            if (Run.instance)
            {
                Main.ConcedeCheck = true;

                // A loss ending with no credits and zero lunar coins is built on the fly for the
                // run report.
                GameEndingDef gameEndingDef = ScriptableObject.CreateInstance<GameEndingDef>();
                gameEndingDef.isWin = false;
                gameEndingDef.showCredits = false;
                gameEndingDef.lunarCoinReward = 0;
                RunReport.Generate(Run.instance, gameEndingDef);

                Run.CCRunEnd(default);
                
                Main.ConcedeCheck = false;
            }
        }

        public void ConcedeGame(PauseScreenController pauseScreen)
        {
            string codeString = LoadoutHandler.Instance.Race.LobbyCode;
            // Read before the request, so the filter uses the loadout current at the click, not
            // when the response arrives.
            int currentLoadout = Main.CurrentLoadout.Value;

            Main.instance.StartCoroutine(RaceV2Api.Instance.GetRaceData<Race>(codeString, race =>
            {
                if (!race.Sanctioned)
                {
                    ShowConcedeConfirmationDialog(pauseScreen);
                    return;
                }

                // A null submission list counts as empty, and null entries are skipped.
                List<RunSubmission> submissions = (race.RunSubmissions ?? new List<RunSubmission>())
                                             .Where(s => s != null)
                                             .Where(s => s.LoadoutId == currentLoadout)
                                             .ToList();

                // Returns when any dialog is already open so repeated clicks do not stack dialogs;
                // only sanctioned races reach this check.
                if (SimpleDialogBox.instancesList.Count > 0)
                {
                    return;
                }
                
                if (submissions.Count > 0)
                {
                    Log.Info("Found submission(s) from other player(s); concede is allowed");
                    ShowConcedeConfirmationDialog(pauseScreen);
                }
                else
                {
                    Log.Info("Can't concede when no other players have submitted their run");
                    ShowConcedeNotAllowed(pauseScreen);
                }
            }));
        }
    }
}
