// Stand-in for the game's scenes and stages: scene definitions and groups, the stage that is
// loaded, stage exits, the scene's navigation graphs and the per-player stats.
using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum SceneIndex
    {
        Invalid = -1,
    }

    public enum SceneType
    {
        Menu,
        Stage,
        Intermission,
    }

    public class SceneDef : ScriptableObject
    {
        public string baseSceneName => cachedName;
        public string cachedName;
        public int stageOrder;
        public SceneType sceneType = SceneType.Stage;
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public Texture previewTexture;
        public SceneCollection destinationsGroup;
    }

    public class SceneCollection : ScriptableObject
    {
        public struct SceneEntry
        {
            public SceneDef sceneDef;
            public float weight;
        }

        public SceneEntry[] _sceneEntries = Array.Empty<SceneEntry>();

        public void AddToWeightedSelection(WeightedSelection<SceneDef> dest)
        {
            foreach (SceneEntry entry in _sceneEntries)
                if (entry.sceneDef) dest.AddChoice(entry.sceneDef, entry.weight <= 0 ? 1 : entry.weight);
        }
    }

    public static class SceneCatalog
    {
        public static SceneDef[] allSceneDefs = Array.Empty<SceneDef>();
        public static SceneDef mostRecentSceneDef;

        public static SceneDef GetSceneDefFromSceneName(string sceneName) => allSceneDefs.FirstOrDefault(s => s.cachedName == sceneName);
        public static SceneIndex FindSceneIndex(string sceneName) => GetSceneDefFromSceneName(sceneName)?.sceneDefIndex ?? SceneIndex.Invalid;
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance;
        public static event Action<Stage> onStageStartGlobal, onServerStageBegin;

        public SceneDef sceneDef;
        public float gameOverCheckTimerDuration = 0.25f;
        private float _gameOverCheckTimer;

        /// <summary>Stand-in only: the run loads the stage's scene, with its teleporter and the
        /// scene's own objects, and counts the visit in every player's stats.</summary>
        public static Stage Load(SceneDef scene)
        {
            SceneCatalog.mostRecentSceneDef = scene;
            UnityEngine.SceneManagement.SceneManager.LoadScene(scene.cachedName);
            foreach (Stats.PlayerStatsComponent stats in Stats.PlayerStatsComponent.instancesList)
                stats.currentStats.PushStatValue(Stats.PerStageStatDef.totalTimesVisited.FindStatDef(scene.cachedName), 1);
            var stage = new GameObject("Stage", typeof(Stage), typeof(SceneInfo)).GetComponent<Stage>();
            stage.sceneDef = scene;
            new GameObject("Teleporter1", typeof(TeleporterInteraction), typeof(SceneExitController), typeof(BossGroup));
            new GameObject("RunTimer", typeof(UI.TimerText), typeof(UI.RunTimerUIController));
            if (Content.sceneObjects.TryGetValue(scene.cachedName, out GameObject[] prefabs))
                foreach (GameObject prefab in prefabs) Instantiate(prefab).name = prefab.name;
            return stage;
        }

        private void Awake() => instance = this;

        /// <summary>The players' bodies spawn as the stage starts.</summary>
        private void Start()
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray())
                if (player.master) player.master.Respawn(transform.position, Quaternion.identity);
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }

        /// <summary>Game over once every connected player has been dead and out of lives for the
        /// check's duration.</summary>
        private void Update()
        {
            if (!NetworkServer.active || !Run.instance || Run.instance.isGameOverServer) return;
            if (PlayerCharacterMasterController.instances.Count == 0 || PlayerCharacterMasterController.instances.Any(p => p.isConnected && p.master && !p.master.IsDeadAndOutOfLivesServer()))
            {
                _gameOverCheckTimer = 0;
                return;
            }
            _gameOverCheckTimer += Time.deltaTime;
            if (_gameOverCheckTimer >= gameOverCheckTimerDuration) Run.instance.BeginGameOver(GameEndingDef.standardLoss);
        }
    }

    public class SceneExitController : MonoBehaviour
    {
        public bool useRunNextStageScene = true, isAlternatePath;
        public SceneDef destinationScene;

        /// <summary>Leaves the stage: the run picks the stage after this scene from its destinations
        /// (a hidden realm has none, so the pick made before it stands), then goes there or to this
        /// exit's own destination.</summary>
        public void Begin()
        {
            // In the game, Begin only sets the exit going, and only on the server, with the stage
            // changing after its teleport-out has run; this stub advances the run at once and on
            // any peer.
            Run run = Run.instance;
            if (SceneCatalog.mostRecentSceneDef?.destinationsGroup)
            {
                var choices = new WeightedSelection<SceneDef>();
                SceneCatalog.mostRecentSceneDef.destinationsGroup.AddToWeightedSelection(choices);
                run.PickNextStageScene(choices);
            }
            run.AdvanceStage(useRunNextStageScene || !destinationScene ? run.nextStageScene : destinationScene);
        }
    }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph groundNodes, airNodes;

        public NodeGraph GetNodeGraph(MapNodeGroup.GraphType graphType) => graphType == MapNodeGroup.GraphType.Air ? airNodes : groundNodes;

        /// <summary>Each stage's small graphs around its spawn point: ground nodes on a 5 × 5 grid,
        /// no character spawning at the centre where the teleporter stands, air nodes above.</summary>
        private void Awake()
        {
            instance = this;
            // The game's SceneInfo takes these graphs from node graph assets baked into each
            // scene, but this stub builds them as grids at run time, so every stage gets the same
            // layout around its spawn point.
            groundNodes = NodeGraph.Grid(SceneCatalog.mostRecentSceneDef?.cachedName + "GroundNodes", transform.position, 5, 10f);
            groundNodes.nodes[12].flags |= NodeFlags.NoCharacterSpawn;
            airNodes = NodeGraph.Grid(SceneCatalog.mostRecentSceneDef?.cachedName + "AirNodes", transform.position + new Vector3(0, 20, 0), 3, 20f);
        }
    }
}

namespace RoR2.Stats
{
    public enum StatIndex
    {
        None = -1,
    }

    public class StatDef
    {
        private static readonly List<StatDef> all = new List<StatDef>();

        public StatIndex index;
        public string name;

        /// <summary>
        /// The game's Register also takes the stat's record type, data type and point value; this
        /// stub takes only a name and numbers stats in the order they are registered.
        /// </summary>
        public static StatDef Register(string name)
        {
            var def = new StatDef { name = name, index = (StatIndex)all.Count };
            all.Add(def);
            return def;
        }

        public static readonly StatDef totalTimeAlive = Register("totalTimeAlive");
    }

    public class PerStageStatDef
    {
        private readonly Dictionary<string, StatDef> _byScene = new Dictionary<string, StatDef>();
        private readonly string _prefix;

        private PerStageStatDef(string prefix) => _prefix = prefix;

        public static readonly PerStageStatDef totalTimesVisited = new PerStageStatDef("totalTimesVisited");

        public StatDef FindStatDef(string sceneName) =>
            _byScene.TryGetValue(sceneName, out StatDef def) ? def : _byScene[sceneName] = StatDef.Register(_prefix + "." + sceneName);
    }

    public struct StatField
    {
        public double value;
    }

    public class StatSheet
    {
        public StatField[] fields = new StatField[64];

        public ulong GetStatValueULong(StatDef statDef) => (int)statDef.index < fields.Length ? (ulong)fields[(int)statDef.index].value : 0;

        public void PushStatValue(StatDef statDef, ulong amount)
        {
            // Sheets grow on demand here, unlike the game's, which are made with a field for every
            // registered stat. For example, pushing index 64 into 64 fields resizes them to 128.
            if ((int)statDef.index >= fields.Length) Array.Resize(ref fields, (int)statDef.index * 2);
            fields[(int)statDef.index].value += amount;
        }
    }

    public class PlayerStatsComponent : MonoBehaviour
    {
        public static readonly List<PlayerStatsComponent> instancesList = new List<PlayerStatsComponent>();
        public StatSheet currentStats = new StatSheet();

        private void OnEnable() => instancesList.Add(this);
        private void OnDisable() => instancesList.Remove(this);
    }
}
