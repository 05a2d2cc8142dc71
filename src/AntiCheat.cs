/*
 * Stops DebugToolkit's MacroSystem from running while a sanctioned race is registered. OnEnable
 * applies the Harmony patch only when that plugin is loaded, and OnDisable removes it.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using DebugToolkit.Code;
using HarmonyLib;
using Newtonsoft.Json;
using RoR2.ExpansionManagement;
using RoR2.Items;
using GalmeTor;
using UnityEngine;

namespace RoRGauntlet
{
    public sealed class AntiCheat : MonoBehaviour
    {
        private Harmony _harmonyInstance;
        
        void OnEnable()
        {
            if (Chainloader.PluginInfos.ContainsKey("iHarbHD.DebugToolkit"))
            {
                // Only patch if the player has the Debug Toolkit mod installed
                _harmonyInstance = Harmony.CreateAndPatchAll(typeof(AntiCheat));
                return;
            }
        }

        private void OnDisable()
        {
            _harmonyInstance?.UnpatchSelf();
            _harmonyInstance = null;
        }
        
        [HarmonyPatch(typeof(MacroSystem), "Update")]
        [HarmonyPrefix]
        private static bool CheckForKeyDown()
        {
            // Returning false skips MacroSystem.Update. A missing race, or a Sanctioned of false
            // or null, gives true, so macros still run outside sanctioned races.
            return LoadoutHandler.Instance.Race?.Sanctioned != true;
        }
    }
}
