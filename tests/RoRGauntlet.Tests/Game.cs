using System;
using System.IO;
using System.Text;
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

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
