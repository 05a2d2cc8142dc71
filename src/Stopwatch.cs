/*
 * Keeps the run stopwatch running while this component is enabled, by always passing false to the
 * game's pause setter whatever value it was called with.
 */
using RoR2;

namespace RoRGauntlet
{
    /// <summary>
    /// Force the RunStopwatch to continue running, do not allow for pausing
    /// </summary>
    public sealed class Stopwatch : UnityEngine.MonoBehaviour
    {
        void OnEnable()
        {
            On.RoR2.Run.SetRunStopwatchPaused += OnRunOnSetRunStopwatchPaused;
        }
        
        void OnDisable()
        {
            On.RoR2.Run.SetRunStopwatchPaused -= OnRunOnSetRunStopwatchPaused;
        }

        private static void OnRunOnSetRunStopwatchPaused(On.RoR2.Run.orig_SetRunStopwatchPaused orig, Run self, bool _)
        {
            orig(self, false);
        }
    }
}
