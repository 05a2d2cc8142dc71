// Stand-ins for the optional mods the plug-in works with: ProperSave (saved runs), DebugToolkit
// (console macros) and ScrollableLobbyUI (a scrolling survivor bar). The host example registers
// each as installed only when told to.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace ProperSave.Data
{
    public class ModdedData
    {
        public string ObjectType;
        public object Value;
    }

    public class RunData
    {
        public string sceneName;
    }
}

namespace ProperSave
{
    using ProperSave.Data;

    public class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;

        public RunData RunData = new RunData();
        public Dictionary<string, ModdedData> ModdedData = new Dictionary<string, ModdedData>();
        public List<object> PlayersData = new List<object>();

        public T GetModdedData<T>(string key) => (T)ModdedData[key].Value;

        public void LoadPlayers() => throw new NotImplementedException();
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingStarted;
        public static SaveFile CurrentSave { get; private set; }
    }
}

namespace DebugToolkit.Code
{
    public class MacroSystem : MonoBehaviour
    {
        private void Update() => throw new NotImplementedException();
    }
}

namespace ScrollableLobbyUI
{
    /// <summary>The mod itself: gives each survivor bar the lobby opens with its scrolling part.</summary>
    public class ScrollableLobbyUIPlugin : MonoBehaviour
    {
        private void Update()
        {
            foreach (CharacterSelectBarController bar in FindObjectsOfType<CharacterSelectBarController>())
                if (!bar.GetComponent<CharacterSelectBarControllerExtra>()) bar.gameObject.AddComponent<CharacterSelectBarControllerExtra>();
        }
    }

    /// <summary>Gathers the survivors for its scrolling bar the same way the game's bar does.</summary>
    public class CharacterSelectBarControllerExtra : MonoBehaviour
    {
        public List<SurvivorDef> gatheredSurvivors = new List<SurvivorDef>();
        public int survivorCount;

        private void Start() => GatherSurvivorsInfo();

        private void GatherSurvivorsInfo()
        {
            List<SurvivorDef> survivors = SurvivorCatalog.orderedSurvivorDefs.ToList();
            survivorCount = survivors.Count;
            gatheredSurvivors = survivors;
        }
    }
}
