/*
 * Intercepts run report generation to adjust the ending, add the accumulated death penalty to the
 * recorded time, send the result as a RunSubmission through RaceV2Api, and advance the current
 * loadout.
 */
using RoR2;
using RoR2.Stats;
using GalmeTor;
using Logger = RoRGauntlet.Log;

namespace RoRGauntlet
{
    /// <summary>
    /// Send the run results to the official raceV2 API
    /// </summary>
    public sealed class SubmitRun : UnityEngine.MonoBehaviour
    {
        public RunSubmission RunSubmission { get; private set; }
        
        void OnEnable()
        {
            On.RoR2.RunReport.Generate += OnRunReportOnGenerate;
        }

        void OnDisable()
        {
            On.RoR2.RunReport.Generate -= OnRunReportOnGenerate;
        }

        private RunReport OnRunReportOnGenerate(On.RoR2.RunReport.orig_Generate orig, Run run, GameEndingDef gameEnding)
        {
            RunReport result;

            // When ConcedeCheck is set, the ending is forced to a loss with no credits and no
            // lunar coin reward. Otherwise only credits are disabled, and a losing ending adds one
            // to deathCount before the penalty is totaled.
            if (!Main.ConcedeCheck)
            {
                if (!gameEnding.isWin)
                {
                    LazarusResurrection.deathCount++;
                }
                
                Logger.Info("Victory generating");
                gameEnding.showCredits = false;
                result = orig(run, gameEnding);
            }
            else
            {
                Logger.Info("Concession generating");
                gameEnding.isWin = false;
                gameEnding.showCredits = false;
                gameEnding.lunarCoinReward = 0;
                result = orig(run, gameEnding);
            }

            // The penalty is added after orig so it lands on the report's time, and each player's
            // totalTimeAlive is then overwritten with that same total.
            result.runStopwatchValue += LazarusResurrection.GetTotalPenalty();
            
            RunSubmission = new RunSubmission()
            {
                LazarusCount = LazarusResurrection.deathCount,
                LoadoutId = Main.CurrentLoadout.Value
            };

            foreach (var player in result.playerInfos)
            {
                player.statSheet.fields[(int)StatDef.totalTimeAlive.index].value = result.runStopwatchValue;
            }

            var difficulty = DifficultyCatalog.GetDifficultyDef(result.ruleBook.FindDifficulty());
                
            // Seconds to milliseconds, rounded: 1234.5678 s becomes 1234568.
            RunSubmission.RunTime =
                System.Convert.ToInt64(result.runStopwatchValue * 1000);
            RunSubmission.UserId = Main.UserId.Value;
            RunSubmission.DidConcede = Main.ConcedeCheck;
            RunSubmission.Difficulty =  Language.english.GetLocalizedStringByToken(difficulty.nameToken); 
            RaceV2Api.Instance.SubmitRun(RunSubmission);
            
            // Move to the next loadout in the list
            Logger.Info("Advancing to next loadout...");
            // Loadout numbers run from 1 to the loadout count: with 3 loadouts, 3 becomes 4 and
            // wraps back to 1.
            Main.CurrentLoadout.Value += 1;
            if (Main.CurrentLoadout.Value > LoadoutHandler.Instance.GetLoadouts().Count)
            {
                Main.CurrentLoadout.Value = 1;
            }

            return result;
        }

    }
}
