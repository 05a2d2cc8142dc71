/*
 * Lets a console command set how many batteries the moon pillar mission requires, applied each
 * time a MoonBatteryMissionController wakes.
 */
using System;
using System.Linq;
using RoR2;
using R2API;
using UnityEngine;
using RoRGauntlet.Utilities;


namespace RoRGauntlet
{
    public sealed class ConfigurablePillars : MonoBehaviour
    {

        #region Console Command
        [ConCommand(commandName = "pillar_count", helpText = "For internal use only.")]
        private static void SetPillarCount(ConCommandArgs args)
        {
            // With no arguments nothing changes; one argument sets the count; more are rejected
            // with a log line.
            switch (args.Count)
            {
                case 0:
                    break;
                case 1:
                    count = args.GetArgInt(0);
                    break;
                default:
                    Debug.Log("too many arguments");
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Static, so the value persists across runs and applies to every later controller.
        /// </summary>
        private static int count = 2;

        private void OnEnable()
        {
            On.RoR2.MoonBatteryMissionController.Awake += OnMoonBatteryMissionControllerOnAwake;
        }

        private void OnDisable()
        {
            On.RoR2.MoonBatteryMissionController.Awake -= OnMoonBatteryMissionControllerOnAwake;
        }

        private static void OnMoonBatteryMissionControllerOnAwake(On.RoR2.MoonBatteryMissionController.orig_Awake orig, MoonBatteryMissionController self)
        {
            orig.Invoke(self);
            // Set after the original Awake so this value replaces whatever the controller
            // initialized.
            self._numRequiredBatteries = count;
        }
    }
}
