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
    /// <summary>A mod's saved value, with the type it is restored as.</summary>
    public class ModdedData
    {
        public string ObjectType;
        public object Value;
    }

    public class RunData
    {
        public string sceneName, nextSceneName;
        public ulong seed;
        public int stageClearCount;
        public ulong[] rng = Array.Empty<ulong>();
    }

    /// <summary>A player's items in the order they were acquired, and stats.</summary>
    public class PlayerData
    {
        public List<ItemIndex> items = new List<ItemIndex>();
        public List<int> counts = new List<int>();
        public double[] stats = Array.Empty<double>();
    }
}

namespace ProperSave
{
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using ProperSave.Data;
    using RoR2.Stats;

    /// <summary>The run saved as a stage starts: its random streams, the players, and what other
    /// mods add to it.</summary>
    public class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;
        internal static readonly string path = Path.Combine("ProperSave", "Saves", "save.json");

        public RunData RunData = new RunData();
        public List<PlayerData> PlayersData = new List<PlayerData>();
        public Dictionary<string, ModdedData> ModdedData = new Dictionary<string, ModdedData>();

        public T GetModdedData<T>(string key) => (T)ModdedData[key].Value;

        // The stage generator that drew the streams of the stage being entered, and its state before.
        private static (Xoroshiro128Plus generator, ulong[] state) _beforeDraw;

        private static ulong[] States(params Xoroshiro128Plus[] rngs) => rngs.SelectMany(r => new[] { r.state0, r.state1 }).ToArray();

        internal static void BeforeDraw(Run run) => _beforeDraw = (run.stageRngGenerator, States(run.stageRngGenerator));

        /// <summary>Saves the run as the stage began: a stage drawn from the run's own generator keeps
        /// the generator as it stood before the draw, so a loaded run draws the same stage streams;
        /// a hidden realm draws from a generator of its own and leaves the run's as it is.</summary>
        internal static void Save(Stage stage)
        {
            Run run = Run.instance;
            if (!run) return;
            ulong[] generator = _beforeDraw.generator == run.stageRngGenerator ? _beforeDraw.state : States(run.stageRngGenerator);
            var save = new SaveFile { RunData = { sceneName = stage.sceneDef.cachedName, nextSceneName = run.nextStageScene?.cachedName, seed = run.seed, stageClearCount = run.stageClearCount, rng = States(run.runRNG, run.nextStageRng).Concat(generator).ToArray() } };
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                Inventory inventory = player.master.inventory;
                double[] stats = player.master.GetComponent<PlayerStatsComponent>().currentStats.fields.Select(f => f.value).ToArray();
                // Loading the stage counts its visit again.
                stats[(int)PerStageStatDef.totalTimesVisited.FindStatDef(save.RunData.sceneName).index]--;
                save.PlayersData.Add(new PlayerData { items = inventory.itemAcquisitionOrder.ToList(), counts = inventory.itemAcquisitionOrder.Select(inventory.GetItemCountPermanent).ToList(), stats = stats });
            }
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            foreach (KeyValuePair<string, object> entry in data)
                save.ModdedData[entry.Key] = new ModdedData { ObjectType = entry.Value?.GetType().AssemblyQualifiedName, Value = entry.Value };
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(save));
        }

        internal static SaveFile Read()
        {
            var save = JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(path));
            foreach (ModdedData data in save.ModdedData.Values)
                data.Value = (data.Value as JToken)?.ToObject(Type.GetType(data.ObjectType));
            return save;
        }

        /// <summary>Gives the players back their items and stats.</summary>
        public void LoadPlayers()
        {
            for (int i = 0; i < PlayersData.Count && i < PlayerCharacterMasterController.instances.Count; i++)
            {
                CharacterMaster master = PlayerCharacterMasterController.instances[i].master;
                foreach (ItemIndex item in master.inventory.itemAcquisitionOrder.ToArray()) master.inventory.ResetItemPermanent(item);
                for (int j = 0; j < PlayersData[i].items.Count; j++) master.inventory.GiveItemPermanent(PlayersData[i].items[j], PlayersData[i].counts[j]);
                StatSheet sheet = master.GetComponent<PlayerStatsComponent>().currentStats;
                sheet.fields = PlayersData[i].stats.Select(v => new StatField { value = v }).ToArray();
            }
        }

        internal void LoadRun(Run run)
        {
            run.seed = RunData.seed;
            run.stageClearCount = RunData.stageClearCount;
            Xoroshiro128Plus[] rngs = { run.runRNG, run.nextStageRng, run.stageRngGenerator };
            for (int i = 0; i < rngs.Length; i++)
            {
                rngs[i].state0 = RunData.rng[2 * i];
                rngs[i].state1 = RunData.rng[2 * i + 1];
            }
        }
    }

    /// <summary>The lobby's continue button starts the saved run: the run takes back its streams
    /// before it draws the first stage's, goes to the saved stage, and from there to the stage the
    /// saved run would have gone to.</summary>
    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingStarted;
        public static SaveFile CurrentSave { get; private set; }
        private static bool _starting;

        internal static void Init()
        {
            Stage.onServerStageBegin += stage =>
            {
                if (_starting) Run.instance.nextStageScene = SceneCatalog.GetSceneDefFromSceneName(CurrentSave.RunData.nextSceneName);
                _starting = false;
                SaveFile.Save(stage);
            };
            On.RoR2.Run.GenerateStageRNG += (orig, run) =>
            {
                SaveFile.BeforeDraw(run);
                orig(run);
            };
            Run.onRunStartGlobal += run =>
            {
                if (!_starting) return;
                if (CurrentSave.PlayersData.Count > 0) CurrentSave.LoadPlayers();
                CurrentSave.PlayersData.Clear();
            };
            Run.onRunDestroyGlobal += _ => CurrentSave = null;
            On.RoR2.Run.PickNextStageScene += (orig, run, choices) =>
            {
                if (!_starting)
                {
                    orig(run, choices);
                    return;
                }
                run.nextStageScene = SceneCatalog.GetSceneDefFromSceneName(CurrentSave.RunData.sceneName);
            };
        }

        internal static void Load()
        {
            CurrentSave = SaveFile.Read();
            _starting = true;
            OnLoadingStarted?.Invoke(CurrentSave);
            // Added last, so it runs before the other mods' hooks on the run's first draw.
            On.RoR2.Run.hook_GenerateStageRNG restore = null;
            restore = (orig, run) =>
            {
                On.RoR2.Run.GenerateStageRNG -= restore;
                CurrentSave.LoadRun(run);
                orig(run);
            };
            On.RoR2.Run.GenerateStageRNG += restore;
            PreGameController.instance.StartRun();
        }
    }

    /// <summary>The mod's object: hooks the game in and adds the continue button to the lobby when a
    /// save exists.</summary>
    public class ProperSavePlugin : MonoBehaviour
    {
        private GameObject _continueButton;

        private void Awake() => Loading.Init();

        private void Update()
        {
            if (!PreGameController.instance || _continueButton || !File.Exists(SaveFile.path)) return;
            _continueButton = new GameObject("ContinueButton", typeof(RectTransform), typeof(UnityEngine.UI.Button));
            _continueButton.transform.SetParent(PreGameController.instance.transform);
            _continueButton.GetComponent<UnityEngine.UI.Button>().onClick.AddListener(Loading.Load);
        }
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
