/*
 * Console commands for testing the race setup: stepping or setting the loadout, forcing a
 * difficulty, listing survivor name tokens and resubmitting the latest run.
 */
using BepInEx.Configuration;
using GalmeTor;
using RoR2;
using UnityEngine;

namespace RoRGauntlet
{
    internal static class DebugCommands
    {
        [ConCommand(commandName = "next_loadout", flags = ConVarFlags.None, helpText = "Progresses to the next loadout")]
        private static void NextLoadout(ConCommandArgs args)
        {
            // Increments only while below the loadout count, so the value stops at that count;
            // with 3 loadouts, 2 becomes 3 and 3 stays 3.
            if (Main.CurrentLoadout.Value < LoadoutHandler.Instance.GetLoadouts().Count)
            {
                Main.CurrentLoadout.Value++;
            }

            Log.Info("Progressed to loadout " + Main.CurrentLoadout.Value);
        }

        [ConCommand(commandName = "set_loadout", flags = ConVarFlags.None, helpText = "Sets which loadout to employ")]
        private static void SetLoadout(ConCommandArgs args)
        {
            // No range check is made; any integer is stored.
            Main.CurrentLoadout.Value = args.GetArgInt(0);
            Debug.Log($"Loadout number has been set to : {Main.CurrentLoadout.Value}");
        }

        [ConCommand(commandName = "set_difficulty", flags = ConVarFlags.None, helpText = "Sets the forced difficulty of the run")]
        private static void SetDifficulty(ConCommandArgs args)
        {
            string difficulty = args.GetArgString(0);
            // Matching is exact and case-sensitive; an unknown name leaves the setting unchanged
            // and logs nothing.
            string[] availableDifficulties = new string[]{"Eclipse8", "Eclipse7", "Eclipse6", "Eclipse5", "Eclipse4", "Eclipse3", "Eclipse2", "Eclipse1", "Hard", "Normal", "Easy", "Any"};
            bool correctDifficulty = false;

            foreach (string diff in availableDifficulties)
            {
                if (difficulty == diff)
                {
                    correctDifficulty = true;
                }
            }
            
            if (correctDifficulty)
            {
                Main.DifficultySelect.Value = difficulty;
                Log.Info("Set difficulty config to to " + difficulty);
            }
        }

        [ConCommand(commandName = "list_name_tokens", flags = ConVarFlags.None, helpText = "List all survivor name tokens (for modded survivor support)")]
        private static void ListNameTokens(ConCommandArgs args)
        {
            Debug.Log("Available Survivor Tokens");
            foreach (SurvivorDef survivorDef in SurvivorCatalog.allSurvivorDefs)
            {
                // These display name tokens identify survivors, including modded ones.
                Debug.Log(survivorDef.displayNameToken);
            }
        }

        [ConCommand(commandName = "submit_run", flags = ConVarFlags.None, helpText = "Try to submit the most recent run")]
        private static void SubmitRun(ConCommandArgs args)
        {
            // The true argument makes the search include inactive children.
            SubmitRun submitRunComponent = Main.instance.GetComponentInChildren<SubmitRun>(true);
            // Only a submission that SubmitRun has recorded is sent; otherwise a warning is
            // logged.
            if (submitRunComponent.RunSubmission != null)
            {
                RaceV2Api.Instance.SubmitRun(submitRunComponent.RunSubmission);
            }
            else
            {
                Debug.LogWarning("No run submission found");
            }
        }
    }
}
