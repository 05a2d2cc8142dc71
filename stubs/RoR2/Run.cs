// Stand-in for the game's run: its seeded random streams, rules, stages, stopwatch and ending.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance;
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;

        public ulong seed;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRngGenerator, stageRng, bossRewardRng, treasureRng, spawnRng;
        public int stageClearCount;
        public SceneDef nextStageScene;
        public RuleBook ruleBook = new RuleBook();
        public bool isGameOverServer;
        public float fixedTime;
        public RunStopwatch runStopwatch;
        private readonly HashSet<string> _eventFlags = new HashSet<string>();

        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(),
            availableTier3DropList = new List<PickupIndex>(), availableBossDropList = new List<PickupIndex>(),
            availableLunarItemDropList = new List<PickupIndex>(), availableLunarEquipmentDropList = new List<PickupIndex>(),
            availableLunarCombinedDropList = new List<PickupIndex>(), availableEquipmentDropList = new List<PickupIndex>();

        public struct RunStopwatch
        {
            public float offsetFromFixedTime;
            public bool isPaused;
        }

        public int stageClearCountInCurrentLoop => stageClearCount % 5;

        public struct FixedTimeStamp
        {
            public readonly float t;

            public FixedTimeStamp(float t) => this.t = t;

            public static FixedTimeStamp now => new FixedTimeStamp(instance ? instance.fixedTime : Time.fixedTime);
            public static readonly FixedTimeStamp negativeInfinity = new FixedTimeStamp(float.NegativeInfinity);
            public bool isInfinity => float.IsInfinity(t);

            public static bool operator >(FixedTimeStamp a, FixedTimeStamp b) => a.t > b.t;
            public static bool operator <(FixedTimeStamp a, FixedTimeStamp b) => a.t < b.t;
        }

        private void Awake() => instance = this;

        /// <summary>Seeds the run's streams, settles the rules and drop lists, then opens the first stage.</summary>
        private void Start()
        {
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
            GenerateStageRNG();
            var mustInclude = new RuleChoiceMask();
            var mustExclude = new RuleChoiceMask();
            OverrideRuleChoices(mustInclude, mustExclude, seed);
            foreach (RuleChoiceDef choice in RuleCatalog.allChoicesDefs)
                if (mustInclude[choice]) ruleBook.ApplyChoice(choice);
            BuildDropTable();
            onRunStartGlobal?.Invoke(this);
            var choices = new WeightedSelection<SceneDef>();
            UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<SceneCollection>("RoR2/Base/SceneGroups/sgStage1.asset").WaitForCompletion().AddToWeightedSelection(choices);
            PickNextStageScene(choices);
            Stage.Load(nextStageScene);
        }

        private void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        /// <summary>The player pauses with Escape: the pause menu opens, or closes when open.</summary>
        private void Update()
        {
            if (!Input.GetKeyDown("Escape")) return;
            if (FindObjectOfType<UI.PauseScreenController>() is UI.PauseScreenController open) Destroy(open.gameObject);
            else new GameObject("PauseScreen", typeof(RectTransform), typeof(UI.PauseScreenController));
        }

        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }

        /// <summary>The items of each tier whose rule is on, and the equipment.</summary>
        public void BuildDropTable()
        {
            // An item is offered only while its own rule is "On"; turning an expansion off here
            // never removes that expansion's items or equipment from these lists, unlike the game,
            // where a disabled expansion's drops are left out.
            List<PickupIndex> Tier(ItemTier tier) => ItemCatalog.allItemDefs
                .Where(i => i.tier == tier && i.DoesNotContainTag(ItemTag.Scrap) && i.DoesNotContainTag(ItemTag.WorldUnique) && RuleCatalog.FindRuleDef("Items." + i.name) is RuleDef rule && ruleBook.GetRuleChoice(rule).localName == "On")
                .Select(i => PickupCatalog.FindPickupIndex(i.itemIndex)).ToList();
            availableTier1DropList = Tier(ItemTier.Tier1);
            availableTier2DropList = Tier(ItemTier.Tier2);
            availableTier3DropList = Tier(ItemTier.Tier3);
            availableBossDropList = Tier(ItemTier.Boss);
            availableLunarItemDropList = Tier(ItemTier.Lunar);
            availableEquipmentDropList = EquipmentCatalog.equipmentDefs.Where(e => !e.isLunar).Select(e => PickupCatalog.FindPickupIndex(e.equipmentIndex)).ToList();
            availableLunarEquipmentDropList = EquipmentCatalog.equipmentDefs.Where(e => e.isLunar).Select(e => PickupCatalog.FindPickupIndex(e.equipmentIndex)).ToList();
            RefreshLunarCombinedDropList();
        }

        public void SetEventFlag(string name) => _eventFlags.Add(name);
        public bool GetEventFlag(string name) => _eventFlags.Contains(name);

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => expansionDef.enabledChoice == null || ruleBook.IsChoiceActive(expansionDef.enabledChoice);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetRunStopwatchPaused(bool isPaused)
        {
            if (isPaused == runStopwatch.isPaused) return;
            runStopwatch.isPaused = isPaused;
            runStopwatch.offsetFromFixedTime = isPaused ? GetRunStopwatch() : runStopwatch.offsetFromFixedTime - fixedTime;
        }

        public float GetRunStopwatch() => runStopwatch.isPaused ? runStopwatch.offsetFromFixedTime : fixedTime + runStopwatch.offsetFromFixedTime;

        public bool isRunStopwatchPaused => runStopwatch.isPaused;

        // The players' profiles are new: nothing is unlocked yet, and anything may be earned.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool IsUnlockableUnlocked(UnlockableDef unlockableDef) => unlockableDef == null;
        public virtual bool IsUnlockableUnlocked(string unlockableName) => string.IsNullOrEmpty(unlockableName);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanUnlockableBeGrantedThisRun(UnlockableDef unlockableDef) => true;
        public virtual bool CanUnlockableBeGrantedThisRun(string unlockableName) => true;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool DoesEveryoneHaveThisUnlockableUnlocked(UnlockableDef unlockableDef) => unlockableDef == null;
        public virtual bool DoesEveryoneHaveThisUnlockableUnlocked(string unlockableName) => string.IsNullOrEmpty(unlockableName);

        /// <summary>The game's own choices: an expansion that no player owns is off.</summary>
        public virtual void OverrideRuleChoices(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed)
        {
            foreach (ExpansionDef expansion in ExpansionCatalog.expansionDefs)
                if (!EntitlementManagement.EntitlementManager.networkUserEntitlementTracker.AnyUserHasEntitlement(expansion.requiredEntitlement))
                    ForceChoice(mustInclude, mustExclude, expansion.enabledChoice.ruleDef.FindChoice("Off"));
        }

        public void ForceChoice(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, RuleChoiceDef choiceDef)
        {
            foreach (RuleChoiceDef other in choiceDef.ruleDef.choices)
            {
                mustInclude[other] = false;
                mustExclude[other] = true;
            }
            mustInclude[choiceDef] = true;
            mustExclude[choiceDef] = false;
        }

        public void ForceChoice(RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, string choiceDefGlobalName)
        {
            RuleChoiceDef choice = RuleCatalog.FindChoiceDef(choiceDefGlobalName);
            if (choice == null) Debug.LogWarning($"Could not find rule choice \"{choiceDefGlobalName}\".");
            else ForceChoice(mustInclude, mustExclude, choice);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateStageRNG()
        {
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            bossRewardRng = new Xoroshiro128Plus(stageRng.nextUlong);
            treasureRng = new Xoroshiro128Plus(stageRng.nextUlong);
            spawnRng = new Xoroshiro128Plus(stageRng.nextUlong);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PickNextStageScene(WeightedSelection<SceneDef> choices)
        {
            if (choices.Count > 0) nextStageScene = choices.Evaluate(nextStageRng.nextNormalizedFloat);
        }

        /// <summary>The stage is left: a cleared stage counts (a hidden realm does not), the next one
        /// gets its own streams and is loaded.</summary>
        public virtual void AdvanceStage(SceneDef nextScene)
        {
            if (Stage.instance && Stage.instance.sceneDef && Stage.instance.sceneDef.sceneType == SceneType.Stage) stageClearCount++;
            GenerateStageRNG();
            Stage.Load(nextScene);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshLunarCombinedDropList()
        {
            availableLunarCombinedDropList.Clear();
            availableLunarCombinedDropList.AddRange(availableLunarEquipmentDropList);
            availableLunarCombinedDropList.AddRange(availableLunarItemDropList);
        }

        /// <summary>The run ends with its report; the game then goes back to the title screen.</summary>
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            RunReport.Generate(this, gameEndingDef);
            // The stub disconnects straight after building the report, unlike the game, which
            // first shows its end-of-run report screen.
            Console.instance.SubmitCmd(null, "transition_command \"disconnect\"");
        }

        /// <summary>Ends the run at once, without a report.</summary>
        [ConCommand(commandName = "run_end", flags = ConVarFlags.Cheat, helpText = "Ends the current run.")]
        public static void CCRunEnd(ConCommandArgs args)
        {
            if (instance) Console.instance.SubmitCmd(null, "disconnect");
        }
    }

    public class ClassicRun : Run
    {
    }

    public class GameEndingDef : ScriptableObject
    {
        public bool isWin, showCredits;
        public uint lunarCoinReward;

        public static readonly GameEndingDef standardLoss = CreateInstance<GameEndingDef>();
        public static readonly GameEndingDef mainEnding = CreateWin();

        private static GameEndingDef CreateWin()
        {
            var ending = CreateInstance<GameEndingDef>();
            ending.isWin = ending.showCredits = true;
            ending.lunarCoinReward = 5;
            return ending;
        }
    }

    /// <summary>The multiplayer layer's console commands: the host alone plays.</summary>
    public static class NetworkSession
    {
        [ConCommand(commandName = "gamemode", helpText = "Sets the game mode of the next run.")]
        private static void CCGameMode(ConCommandArgs args) => PreGameController.gameModeName = args.GetArgString(0);

        [ConCommand(commandName = "host", helpText = "Hosts a game: opens the lobby.")]
        private static void CCHost(ConCommandArgs args)
        {
            args.GetArgInt(0);
            UnityEngine.Networking.NetworkServer.active = true;
            PreGameController.ShowLobby();
        }

        /// <summary>Ends the game: the run and its players are gone, the title screen comes back.</summary>
        [ConCommand(commandName = "disconnect", helpText = "Leaves the game.")]
        private static void CCDisconnect(ConCommandArgs args)
        {
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) UnityEngine.Object.DestroyImmediate(player.gameObject);
            if (Run.instance) UnityEngine.Object.DestroyImmediate(Run.instance.gameObject);
            UI.MainMenu.MainMenuController.ShowTitleScreen();
        }
    }

    public class RunReport
    {
        public float runStopwatchValue;
        public RuleBook ruleBook;
        public GameEndingDef gameEnding;
        public PlayerInfo[] playerInfos = Array.Empty<PlayerInfo>();

        public class PlayerInfo
        {
            public Stats.StatSheet statSheet;
            public CharacterMaster master;
        }

        /// <summary>The run's result: its stopwatch, rules and ending, and a copy of each player's stats.</summary>
        public static RunReport Generate(Run run, GameEndingDef gameEnding) => new RunReport
        {
            runStopwatchValue = run.GetRunStopwatch(),
            ruleBook = run.ruleBook,
            gameEnding = gameEnding,
            playerInfos = PlayerCharacterMasterController.instances.Select(p => new PlayerInfo
            {
                master = p.master,
                statSheet = new Stats.StatSheet { fields = (Stats.StatField[])p.GetComponent<Stats.PlayerStatsComponent>().currentStats.fields.Clone() },
            }).ToArray(),
        };
    }

    /// <summary>One rule, e.g. the difficulty, an expansion or an artifact, with its choices.</summary>
    public class RuleDef
    {
        public string globalName;
        public readonly List<RuleChoiceDef> choices = new List<RuleChoiceDef>();
        public int defaultChoiceIndex;

        public RuleChoiceDef FindChoice(string choiceName) => choices.FirstOrDefault(c => c.localName == choiceName);

        public RuleChoiceDef AddChoice(string choiceName)
        {
            var choice = new RuleChoiceDef { ruleDef = this, localName = choiceName, globalName = globalName + "." + choiceName, localIndex = choices.Count };
            choices.Add(choice);
            return choice;
        }

        public static RuleDef FromDifficulty()
        {
            var rule = new RuleDef { globalName = "Difficulty" };
            for (DifficultyIndex d = DifficultyIndex.Easy; d < DifficultyIndex.Count; d++)
            {
                RuleChoiceDef choice = rule.AddChoice(d.ToString());
                choice.difficultyIndex = d;
                choice.excludeByDefault = d >= DifficultyIndex.Eclipse1;
                // Each Eclipse level is earned by beating the one before.
                if (choice.excludeByDefault) choice.requiredUnlockable = ScriptableObject.CreateInstance<UnlockableDef>();
            }
            rule.defaultChoiceIndex = (int)DifficultyIndex.Normal;
            return rule;
        }
    }

    public class RuleChoiceDef
    {
        public RuleDef ruleDef;
        public string localName, globalName;
        public int localIndex, globalIndex;
        public DifficultyIndex difficultyIndex = DifficultyIndex.Invalid;
        public bool excludeByDefault;
        public UnlockableDef requiredUnlockable;
    }

    public static class RuleCatalog
    {
        private static readonly List<RuleDef> rules = new List<RuleDef>();
        public static readonly List<RuleChoiceDef> allChoicesDefs = new List<RuleChoiceDef>();

        public static int choiceCount => allChoicesDefs.Count;
        public static IReadOnlyList<RuleDef> allRuleDefs => rules;

        public static RuleDef FindRuleDef(string ruleDefGlobalName) => rules.FirstOrDefault(r => r.globalName == ruleDefGlobalName);
        public static RuleChoiceDef FindChoiceDef(string ruleChoiceDefGlobalName) => allChoicesDefs.FirstOrDefault(c => c.globalName == ruleChoiceDefGlobalName);

        private static void Add(RuleDef rule)
        {
            rules.Add(rule);
            foreach (RuleChoiceDef choice in rule.choices)
            {
                choice.globalIndex = allChoicesDefs.Count;
                allChoicesDefs.Add(choice);
            }
        }

        private static RuleDef OnOff(string globalName, bool on)
        {
            var rule = new RuleDef { globalName = globalName };
            rule.AddChoice("On");
            rule.AddChoice("Off");
            rule.defaultChoiceIndex = on ? 0 : 1;
            return rule;
        }

        /// <summary>The difficulty, one rule per expansion, artifact and item.</summary>
        [SystemInitializer(typeof(ItemCatalog), typeof(ExpansionCatalog), typeof(ArtifactCatalog))]
        private static void Init()
        {
            // Only difficulty, expansion, artifact and item rules are built here, unlike the
            // game's catalog, which also holds a rule per equipment and other rules such as the
            // starting money.
            Add(RuleDef.FromDifficulty());
            foreach (ExpansionDef expansion in ExpansionCatalog.expansionDefs)
            {
                RuleDef rule = OnOff("Expansions." + expansion.name, true);
                expansion.enabledChoice = rule.choices[0];
                Add(rule);
            }
            foreach (ArtifactDef artifact in ArtifactCatalog.artifactDefs) Add(OnOff("Artifacts." + artifact.cachedName, false));
            foreach (ItemDef item in ItemCatalog.allItemDefs) Add(OnOff("Items." + item.name, true));
        }
    }

    /// <summary>One flag per rule choice.</summary>
    public class RuleChoiceMask
    {
        private readonly bool[] _flags = new bool[RuleCatalog.choiceCount];

        public bool this[RuleChoiceDef choiceDef]
        {
            get => _flags[choiceDef.globalIndex];
            set => _flags[choiceDef.globalIndex] = value;
        }

        public bool this[int index] => _flags[index];
    }

    /// <summary>The chosen choice of every rule.</summary>
    public class RuleBook
    {
        private readonly Dictionary<RuleDef, RuleChoiceDef> _choices = new Dictionary<RuleDef, RuleChoiceDef>();

        public RuleBook()
        {
            foreach (RuleDef rule in RuleCatalog.allRuleDefs) _choices[rule] = rule.choices[rule.defaultChoiceIndex];
        }

        public void ApplyChoice(RuleChoiceDef choiceDef) => _choices[choiceDef.ruleDef] = choiceDef;
        public RuleChoiceDef GetRuleChoice(RuleDef ruleDef) => _choices.TryGetValue(ruleDef, out RuleChoiceDef c) ? c : null;
        public bool IsChoiceActive(RuleChoiceDef choiceDef) => GetRuleChoice(choiceDef.ruleDef) == choiceDef;
        public DifficultyIndex FindDifficulty() => GetRuleChoice(RuleCatalog.FindRuleDef("Difficulty"))?.difficultyIndex ?? DifficultyIndex.Invalid;
    }
}
