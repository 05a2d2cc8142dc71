using System;
using System.IO;
using System.Text;
using RaceServer;
using RoR2;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using RoR2.UI.MainMenu;
using RoRGauntlet.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoRGauntlet.Tests
{
    /// <summary>The game with the plug-in, loaded once for the whole test run as the host example
    /// loads it, with the console's output kept for the tests to read.</summary>
    public sealed class Game
    {
        private static readonly StringBuilder output = new StringBuilder();

        public Game()
        {
            if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
            System.Console.SetOut(TextWriter.Synchronized(new Tee(System.Console.Out)));
            Host.Start(properSave: true, debugToolkit: true, scrollableLobbyUI: true);
            // No expansion is owned until bought; the tests own them all.
            foreach (ExpansionDef expansion in ExpansionCatalog.expansionDefs)
                EntitlementManager.networkUserEntitlementTracker.owned.Add(expansion.requiredEntitlement);
        }

        /// <summary>Where the output stands now, to read what comes after it.</summary>
        public static int Mark()
        {
            lock (output) return output.Length;
        }

        public static string Since(int mark)
        {
            lock (output) return output.ToString(mark, output.Length - mark);
        }

        /// <summary>Runs a typed line as the host example does, then a frame.</summary>
        public static void Type(string line)
        {
            Host.Execute(line);
            Engine.Frame();
        }

        private sealed class Tee : StringWriter
        {
            private readonly TextWriter _console;

            public Tee(TextWriter console) => _console = console;

            public override void Write(char value)
            {
                lock (output) output.Append(value);
                _console.Write(value);
            }

            public override void Write(string value)
            {
                lock (output) output.Append(value);
                _console.Write(value);
            }

            public override void WriteLine(string value) => Write(value + Environment.NewLine);
        }
    }

    /// <summary>The race hub stand-in, started in process for the whole test run, and the ways a
    /// player gets into a race with it (environment dbg).</summary>
    public static class Hub
    {
        public static readonly RaceHub Instance = new RaceHub(RaceHub.SampleRaces, "racer");

        public static void SignIn()
        {
            _ = Instance;
            Game.Type("set_env dbg");
            if (string.IsNullOrEmpty(Main.UserId.Value) || string.IsNullOrEmpty(Main.instance.authorization))
            {
                Game.Type("sign_in");
                Assert.True(Engine.RunUntil(() => !string.IsNullOrEmpty(Main.instance.authorization)));
            }
        }

        public static void ToTitle()
        {
            if (!MainMenuController.instance) Game.Type("disconnect");
            Assert.True(Engine.RunUntil(() => MainMenuController.instance && !Run.instance));
        }

        /// <summary>Joins the race from the title screen and waits in its lobby, with the loadout chosen.</summary>
        public static void Join(string code, int loadout = 1)
        {
            ToTitle();
            SignIn();
            Game.Type($"set_loadout {loadout}");
            Game.Type($"join_race {code}");
            Assert.True(Engine.RunUntil(() => PreGameController.instance));
        }

        /// <summary>Joins the race and starts the loadout's run: waits for its first stage.</summary>
        public static Run StartRun(string code = "OPEN1", int loadout = 1)
        {
            Join(code, loadout);
            Game.Type("click ReadyButton");
            Assert.True(Engine.RunUntil(() => Stage.instance && Run.instance));
            return Run.instance;
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
