/*
 * Chooses the backend settings for every web call from a fixed table of three environments keyed
 * prd, dev and dbg. The table is filled once, in the private constructor of the single Instance.
 * GetEnvironment reads Main.EnvironmentName on every call, so a changed config value applies to
 * the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoRGauntlet;

namespace GalmeTor
{
    internal sealed class EnvironmentService
    {
        private readonly ManualLogSource _log = Logger.CreateLogSource("EnvironmentService");
        private readonly Dictionary<string, Environment> _environmentMap = new Dictionary<string, Environment>();

        private EnvironmentService()
        {
            Environment prd = new Environment(
                "https://prod-api.races.example/Prod",
                "YOUR_API_KEY",
                "https://races.example"
            );
            Environment dev = new Environment(
                "https://dev-api.races.example/Prod",
                "YOUR_API_KEY",
                "https://dev.races.example"
            );
            Environment debug = new Environment(
                "http://127.0.0.1:3000/",
                "YOUR_API_KEY",
                "http://localhost:3001"
            );
            
            _environmentMap.Add("prd", prd);
            _environmentMap.Add("dev", dev);
            _environmentMap.Add("dbg", debug);
        }

        public Environment GetEnvironment()
        {
            var envName = Main.EnvironmentName.Value;
            try
            {
                return _environmentMap[envName];
            }
            catch (KeyNotFoundException ex)
            {
                // An unknown name, such as a mistyped config value, is logged and falls back to
                // the first entry in the dictionary's enumeration instead of failing the caller.
                _log.LogError(ex.StackTrace);
                _log.LogError($"Environment '{envName}' not found; returning first available");
                return _environmentMap.Values.ToList().First();
            }
        }

        public static EnvironmentService Instance { get; } = new EnvironmentService();
    }
}
