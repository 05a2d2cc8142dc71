// Stand-ins for the optional mods the plug-in works with: ProperSave (saved runs), DebugToolkit
// (console macros) and ScrollableLobbyUI (a scrolling survivor bar). The host example registers
// each as installed only when told to.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

// The console registers the macro command from this assembly as it does the game's.
[assembly: HG.Reflection.SearchableAttribute.OptIn]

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
    /// <summary>Console macros: `macro_bind key commands` binds the commands to a key (a key alone
    /// unbinds it); each frame the commands of the bound keys pressed run.</summary>
    public class MacroSystem : MonoBehaviour
    {
        private static readonly Dictionary<string, string> macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        [ConCommand(commandName = "macro_bind", helpText = "Binds console commands to a key: 'macro_bind <key> [commands]'.")]
        private static void CCMacroBind(ConCommandArgs args)
        {
            if (args.Count > 1) macros[args.GetArgString(0)] = string.Join(" ", args.userArgs.Skip(1));
            else macros.Remove(args.GetArgString(0));
        }

        private void Update()
        {
            foreach (KeyValuePair<string, string> macro in macros.ToArray())
                if (Input.GetKeyDown(macro.Key)) RoR2.Console.instance.SubmitCmd(null, macro.Value);
        }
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
