/*
 * Drives three game hooks in the running game and checks each one twice, once active and once with
 * its component or config switch turned off. The stopwatch hook forces a paused run stopwatch back
 * to running. Loop protection locks the lunar teleporter and removes its shop portal. A console
 * command sets how many pillars the moon battery mission requires. Each test restores the switch
 * it changed, so later tests in the shared game see the defaults.
 */
using EntityStates.LunarTeleporter;
using RoR2;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>The jobs whose hooks are the simplest: stopwatch, loop protection, pillar count.</summary>
    [Collection("game")]
    public sealed class HookTests
    {
        [Fact]
        public void J15_TheRunStopwatchCannotBePaused()
        {
            Run run = Hub.StartRun();
            run.SetRunStopwatchPaused(true);
            float before = run.GetRunStopwatch();
            // Ten frames give the hook time to act: the stopwatch must be running again and must
            // have advanced past the reading taken while it was paused.
            Engine.Frames(10);
            Assert.False(run.isRunStopwatchPaused);
            Assert.True(run.GetRunStopwatch() > before);

            // Without the hook the game pauses it again.
            Main.instance.GetComponent<Stopwatch>().enabled = false;
            run.SetRunStopwatchPaused(true);
            // The component is re-enabled before the assert, so a failing assert still leaves the
            // hook on for later tests. Enabling it does not unpause the run by itself, as the
            // assert shows.
            Main.instance.GetComponent<Stopwatch>().enabled = true;
            Assert.True(run.isRunStopwatchPaused);
            // Otherwise the run would stay paused into later tests.
            run.SetRunStopwatchPaused(false);
        }

        /// <summary>
        /// The object's name is what marks it as lunar or regular. A spawn chance of 1 means only
        /// the hook can clear the shop-portal flag. One frame lets the component finish starting up
        /// before the flag is read.
        /// </summary>
        private static TeleporterInteraction Teleporter(string name)
        {
            var teleporter = new GameObject(name).AddComponent<TeleporterInteraction>();
            teleporter.baseShopSpawnChance = 1;
            Engine.Frame();
            return teleporter;
        }

        [Fact]
        public void J16_LoopProtectionLocksTheLunarTeleporterAndRemovesItsShopPortal()
        {
            TeleporterInteraction lunar = Teleporter("LunarTeleporter Variant(Clone)");
            Assert.False(lunar.shouldAttemptToSpawnShopPortal);
            Assert.True(Teleporter("Teleporter1(Clone)").shouldAttemptToSpawnShopPortal);
            // Entering the idle state locks the lunar teleporter, and entering the active state
            // unlocks it again.
            new ActiveToIdle { gameObject = lunar.gameObject }.OnEnter();
            Assert.True(lunar.locked);
            new IdleToActive { gameObject = lunar.gameObject }.OnEnter();
            Assert.False(lunar.locked);

            // Binding the same section and key returns the plugin's existing entry, so setting its
            // value switches loop protection off at once. The finally block turns it back on.
            var protection = Main.instance.Config.Bind("Run", "Loop Protection", true, "");
            protection.Value = false;
            try
            {
                Assert.True(Teleporter("LunarTeleporter Variant(Clone)").shouldAttemptToSpawnShopPortal);
                new ActiveToIdle { gameObject = lunar.gameObject }.OnEnter();
                // The teleporter was left unlocked above, so this shows that going idle no longer
                // locks it.
                Assert.False(lunar.locked);
            }
            finally
            {
                protection.Value = true;
            }
        }

        [Fact]
        public void J17_PillarCountSetsTheMoonBatteryMissionsRequiredPillars()
        {
            Assert.Equal(2, new GameObject("MoonBattery").AddComponent<MoonBatteryMissionController>()._numRequiredBatteries);
            int mark = Game.Mark();
            Game.Type("pillar_count 4 5");
            Assert.Contains("too many arguments", Game.Since(mark));
            Game.Type("pillar_count 4");
            try
            {
                Assert.Equal(4, new GameObject("MoonBattery").AddComponent<MoonBatteryMissionController>()._numRequiredBatteries);
                // With the component disabled, the command no longer reaches new controllers, and
                // they keep the 4 set earlier.
                Main.instance.GetComponent<ConfigurablePillars>().enabled = false;
                Game.Type("pillar_count 1");
                Assert.Equal(4, new GameObject("MoonBattery").AddComponent<MoonBatteryMissionController>()._numRequiredBatteries);
            }
            finally
            {
                // The component is re-enabled before the reset command so that the reset to 2
                // takes effect.
                Main.instance.GetComponent<ConfigurablePillars>().enabled = true;
                Game.Type("pillar_count 2");
            }
        }
    }
}
