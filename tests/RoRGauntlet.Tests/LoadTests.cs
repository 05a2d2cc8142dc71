/*
 * Checks plugin start-up: the config keys with their defaults, the components on the manager
 * object and its Gauntlet child, the loadout and token console commands, and where log lines go
 * before and after logging is given a source.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using Xunit;

namespace RoRGauntlet.Tests
{
    [Collection("game")]
    public sealed class LoadTests
    {
        /// <summary>
        /// The file is read fresh on every use, so it shows what the plugin last saved.
        /// </summary>
        private static string ConfigText => File.ReadAllText("BepInEx/config/BelviDor.RoRGauntlet.cfg");

        [Fact]
        public void J1_PluginLoadsWithItsConfigComponentsAndCommands()
        {
            // Carriage returns are stripped so each expected pair of a default-value line and the
            // key after it matches whatever line endings the file was written with.
            string config = ConfigText.Replace("\r", "");
            foreach (string entry in new[] { "Default value: \nUser Id", "Default value: 1\nLoadout Number", "Default value: prd\nEnvironment", "Default value: Eclipse8\nRace Difficulty", "Default value: false\nSolus Heart Ending", "Default value: true\nLoop Protection" })
                Assert.Contains(entry, config);
            GameObject manager = Main.instance.gameObject;
            foreach (var type in new[] { typeof(MainMenuLobbyUI), typeof(LazarusResurrection), typeof(ConfigurablePillars), typeof(Stopwatch), typeof(SaveManager), typeof(Web.WebServiceComponent) })
                Assert.NotNull(manager.GetComponent(type));
            GameObject gauntlet = manager.transform.Find("Gauntlet").gameObject;
            Assert.Equal(2, gauntlet.GetComponents<ContainInArenaHandler>().Length);
            Assert.NotNull(gauntlet.GetComponent<StageRNG>());
            Assert.NotNull(gauntlet.GetComponent<DLC3>());
            Assert.True(RoR2Application.loadFinished);

            int mark = Game.Mark();
            Game.Type("set_loadout");
            Assert.Contains("Argument 0 must be an integer", Game.Since(mark));
            Game.Type("set_loadout 3");
            Assert.Contains("Loadout Number = 3", ConfigText);
            // Set back to 1, the loadout later tests expect.
            Game.Type("set_loadout 1");
            mark = Game.Mark();
            Game.Type("list_name_tokens");
            Assert.Contains("LOADER_BODY_NAME", Game.Since(mark));
        }

        [Fact]
        public void J2_LogWritesThroughThePluginSourceAfterInitAndToTheConsoleBefore()
        {
            int mark = Game.Mark();
            Log.Info("after init");
            Assert.Contains("[Info   :RoRGauntlet]", Game.Since(mark));
            var source = Logger.CreateLogSource("RoRGauntlet");
            // Passing null returns Log to its before-init state, where a warning goes straight to
            // the console with the Gauntlet tag. Initialising again with a new source restores
            // normal logging.
            Log.Init(null);
            mark = Game.Mark();
            Log.Warning("before init");
            Log.Init(source);
            Assert.Contains("[Warning : Gauntlet]:", Game.Since(mark));
        }
    }
}
