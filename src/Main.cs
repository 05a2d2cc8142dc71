/*
 * BepInEx plugin entry point that wires the mod together. Awake publishes the static instance,
 * connects logging, binds configuration and loads assets, then adds components to the plugin
 * object and builds a child "Gauntlet" object that holds the gauntlet components. EnableGauntlet
 * and DisableGauntlet toggle that child, which runs those components' OnEnable and OnDisable hook
 * setup. JoinLobby, started from the main menu's join button, enables the child, signs in if
 * needed, and joins a race through the race API before switching to a hosted ClassicRun.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace RoRGauntlet
{
    [BepInDependency("com.bepis.r2api.items", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("iHarbHD.DebugToolkit", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public sealed class Main : BaseUnityPlugin
    {
        public const string PluginGUID = "BelviDor.RoRGauntlet";
        public const string PluginAuthor = "BelviDor";
        public const string PluginName = "RoRGauntlet";
        public const string PluginVersion = "3.2.1";

        /// <summary>
        /// Static config entries filled by InitConfig; they stay null until Awake has run.
        /// </summary>
        public static ConfigEntry<string> UserId { get; set; }
        public static ConfigEntry<string> EnvironmentName { get; set; }

        public static ConfigEntry<int> CurrentLoadout { get; set; }

        public static ConfigEntry<string> DifficultySelect { get; set; }

        public static ConfigEntry<bool> UseDLC3Path { get; private set; }

        public static bool ConcedeCheck = false;

        /// <summary>
        /// Read together with UserId to decide whether JoinLobby must sign in first; a null or
        /// empty value forces sign-in.
        /// </summary>
        internal string authorization;

        internal GameObject _gauntletGameObject;

        /// <summary>
        /// Static handle to the plugin object, used by other components to reach its Config and
        /// methods.
        /// </summary>
        public static Main instance;

        private void Awake()
        {
            // Must come before the AddComponent calls below, because those components' Awake runs
            // at once and may read Main.instance, as Loop's does.
            instance = this;
            // Set before the rest of startup, so messages logged from here on go through BepInEx's
            // logger.
            Log.Init(Logger);
            LazarusWings.Initialize();
            InitConfig();

            //handles the assets
            Assets.Initialize(Info.Location);
            gameObject.AddComponent<MainMenuLobbyUI>();
            gameObject.AddComponent<LazarusResurrection>();
            gameObject.AddComponent<ConfigurablePillars>();
            gameObject.AddComponent<Stopwatch>();
            gameObject.AddComponent<SaveManager>();
            gameObject.AddComponent<Web.WebServiceComponent>();
            // Created active, so each listed component's Awake and OnEnable run inside this call,
            // and their hooks are live from plugin load until DisableGauntlet is called.
            _gauntletGameObject = new GameObject("Gauntlet", typeof(ConcedeUI),
                                                typeof(StagePreviewUI),
                                                typeof(StageRNG),
                                                typeof(SeededPrinter),
                                                typeof(SeededRecycler),
                                                typeof(SeededChanceDoll),
                                                typeof(SeededSonorousWhispers),
                                                typeof(LobbyHandler),
                                                typeof(SubmitRun),
                                                typeof(LunarShopConfiguration),
                                                typeof(BenthicBloomSeeding),
                                                typeof(Loop),
                                                typeof(DLC2),
                                                typeof(DLC3),
                                                typeof(IgnoreFallDamage),
                                                typeof(ContainInArenaHandler),
                                                typeof(AntiCheat),
                                                typeof(MultiShopHandler)
                                                );
            _gauntletGameObject.transform.SetParent(transform);
            // Adds a second ContainInArenaHandler beside the one in the list, this one given the
            // acid larva body prefab address as its key.
            _gauntletGameObject.AddComponent<ContainInArenaHandler>().key = "RoR2/DLC1/AcidLarva/AcidLarvaBody.prefab";
        }

        public void InitConfig()
        {
            UserId = Config.Bind("Player", "User Id", "", "Resolved by the API. Not something you should mess with");
            CurrentLoadout = Config.Bind("Player", "Loadout Number", 1, "Specifies which loadout number will be employed.");
            EnvironmentName = Config.Bind(
               "Run",
               "Environment",
               "prd",
               "Sets the environment, use 'prd' unless told otherwise.");
            // AcceptableValueList limits the entry to these five strings.
            DifficultySelect = Config.Bind(
               "Game Rules",
               "Race Difficulty",
               "Eclipse8",
               new ConfigDescription("The difficulty all racers will be forced to play on", new AcceptableValueList<string>(new string[] { "Easy", "Normal", "Hard", "Eclipse8", "Any"})));
            UseDLC3Path = Config.Bind(
               "Game Rules",
               "Solus Heart Ending",
               false,
               new ConfigDescription("If enabled, access node on stage 3 is activated automatically, and exiting stage 3 brings you to Conduit Canyon. Run ends after beating Solus Heart."));
        }
        public void EnableGauntlet()
        {
            _gauntletGameObject.SetActive(true);
        }

        public void DisableGauntlet()
        {
            _gauntletGameObject.SetActive(false);
        }

        /// <summary>
        /// async void, so the button listener that calls it cannot await it; exceptions raised
        /// while signing in or starting the join are caught and logged below.
        /// </summary>
        public async void JoinLobby(string lobbyCodeUserInput)
        {
            // Enabled before any network work, so the gauntlet hooks are in place before the run
            // transition is issued.
            EnableGauntlet();
            try
            {
                // Sign-in is needed when either the stored user id or the in-memory authorization
                // is missing; e.g. with an empty User Id, sign-in always runs first.
                bool requireSignIn = string.IsNullOrEmpty(Main.UserId.Value) || string.IsNullOrEmpty(instance.authorization);
                var raceApi = GalmeTor.RaceV2Api.Instance;

                if (requireSignIn)
                {
                    await raceApi.SignInWeb();
                }

                if (!string.IsNullOrEmpty(lobbyCodeUserInput))
                {
                    // Both branches finish alike: the race's loadout index for this user is saved
                    // to config, the race is registered with LoadoutHandler, and
                    // transition_command starts gamemode ClassicRun with "host 0".
                    StartCoroutine(raceApi.JoinLobby(lobbyCodeUserInput, null, (race) =>
                    {
                        CurrentLoadout.Value = race.GetCurrentLoadoutIndex(UserId.Value);
                        LoadoutHandler.Instance.RegisterRace(race);
                        RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"");
                    }));
                }
                else
                {
                    // Reached when the input is null or empty, including when nothing was typed
                    // into the lobby box.
                    Debug.Log("No lobby code found");
                    raceApi.JoinCurrentRace((race) =>
                    {
                        CurrentLoadout.Value = race.GetCurrentLoadoutIndex(UserId.Value);
                        LoadoutHandler.Instance.RegisterRace(race);
                        RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"");
                    });
                }
            }
            catch(Exception e)
            {
                Debug.LogError($"Failed to join lobby: {e}");
                return;
            }
        }
    }
}
