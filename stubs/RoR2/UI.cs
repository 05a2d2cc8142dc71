// Stand-in for the game's user interface: the title screen, the lobby (character select and
// loadout panel), the HUD with its run timer, the pause menu, dialog boxes and the language table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace RoR2
{
    public class Language
    {
        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>();

        public static Language english = new Language();
        public static Language currentLanguage = english;

        public void SetStringByToken(string token, string localizedString) => _strings[token] = localizedString;

        public string GetLocalizedStringByToken(string token) => token != null && _strings.TryGetValue(token, out string s) ? s : token;

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        /// <summary>Reads the language files, a coroutine run at load.</summary>
        public static IEnumerator Init()
        {
            // Only the title and difficulty tokens get English text in this stub, unlike the game,
            // which reads every token from its language files, so GetString hands back any other
            // token unchanged.
            english.SetStringByToken("TITLE_SINGLEPLAYER", "Singleplayer");
            english.SetStringByToken("TITLE_MULTIPLAYER", "Multiplayer");
            string[] names = { "Drizzle", "Rainstorm", "Monsoon" };
            for (DifficultyIndex d = DifficultyIndex.Easy; d < DifficultyIndex.Count; d++)
                english.SetStringByToken(DifficultyCatalog.GetDifficultyDef(d).nameToken, d < DifficultyIndex.Eclipse1 ? names[(int)d] : "Eclipse " + (d - DifficultyIndex.Eclipse1 + 1));
            yield return null;
            currentLanguage = english;
        }
    }

    public class LocalUser
    {
        public UserProfile userProfile = new UserProfile();
    }

    public class UserProfile
    {
        public Loadout loadout = new Loadout();
        public event Action onLoadoutChanged;

        public void OnLoadoutChanged() => onLoadoutChanged?.Invoke();
    }

    public class Loadout
    {
        public class BodyLoadoutManager
        {
            private readonly Dictionary<(BodyIndex, int), uint> _variants = new Dictionary<(BodyIndex, int), uint>();

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant) => _variants[(bodyIndex, skillSlot)] = skillVariant;

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot) => _variants.TryGetValue((bodyIndex, skillSlot), out uint v) ? v : 0;
        }

        public BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }

    public class ViewablesCatalog
    {
        public class Node
        {
            public string name;
        }
    }

    /// <summary>The lobby: the local player picks a survivor and starts the run of the chosen game mode.</summary>
    public class PreGameController : NetworkUserBehaviour
    {
        public static PreGameController instance;
        public static string gameModeName = "ClassicRun";

        public readonly LocalUser localUser = new LocalUser();
        public SurvivorDef pickedSurvivor;
        public readonly HashSet<RuleChoiceDef> unavailableChoices = new HashSet<RuleChoiceDef>();

        private void Awake() => instance = this;

        /// <summary>A rule choice is available when some user has its unlockable.</summary>
        public void RecalculateModifierAvailability()
        {
            unavailableChoices.Clear();
            foreach (RuleChoiceDef choice in RuleCatalog.allChoicesDefs)
                if (!AnyUserHasUnlockable(choice.requiredUnlockable)) unavailableChoices.Add(choice);
        }

        /// <summary>
        /// In this stub no user ever holds an unlockable, so only a choice that needs none counts
        /// as available, unlike the game, which checks the unlockables of the users in the lobby.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool AnyUserHasUnlockable(UnlockableDef unlockableDef) => unlockableDef == null;

        /// <summary>Stand-in only: `host` opens the lobby scene.</summary>
        public static void ShowLobby()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("lobby");
            var lobby = new GameObject("CharacterSelect", typeof(PreGameController));
            var panel = new GameObject("LoadoutPanel", typeof(RectTransform), typeof(MPEventSystemLocator), typeof(MPEventSystem), typeof(LoadoutPanelController));
            panel.transform.SetParent(lobby.transform);
            panel.GetComponent<MPEventSystemLocator>().eventSystem = panel.GetComponent<MPEventSystem>();
            panel.GetComponent<MPEventSystem>().localUser = instance.localUser;
            panel.GetComponent<LoadoutPanelController>().eventSystemLocator = panel.GetComponent<MPEventSystemLocator>();
            var bar = new GameObject("SurvivorChoiceBar", typeof(RectTransform), typeof(CharacterSelectBarController));
            bar.transform.SetParent(lobby.transform);
            bar.GetComponent<CharacterSelectBarController>().currentLocalUser = instance.localUser;
            var ready = new GameObject("ReadyButton", typeof(RectTransform), typeof(HGButton));
            ready.transform.SetParent(lobby.transform);
            ready.GetComponent<HGButton>().onClick.AddListener(() => instance.StartRun());
        }

        /// <summary>Creates the run of the game mode, with a seed of its own, and the player's master.</summary>
        public void StartRun()
        {
            Type runType = typeof(Run).Assembly.GetType("RoR2." + gameModeName) ?? typeof(ClassicRun);
            var runObject = new GameObject("Run", runType);
            DontDestroyOnLoad(runObject);
            runObject.GetComponent<Run>().seed = RoR2Application.rng.nextUlong;
            CharacterMaster master = Instantiate(MasterCatalog.allMasters.First(m => m.GetComponent<PlayerCharacterMasterController>())).GetComponent<CharacterMaster>();
            DontDestroyOnLoad(master.gameObject);
            master.bodyPrefab = (pickedSurvivor ?? SurvivorCatalog.allSurvivorDefs[0]).bodyPrefab;
        }
    }

    public class NetworkUserBehaviour : UnityEngine.Networking.NetworkBehaviour
    {
    }

    public class CharacterSelectBarController : MonoBehaviour
    {
        public struct SurvivorPickInfo
        {
            public LocalUser localUser;
            public SurvivorDef pickedSurvivor;
        }

        public class SurvivorPickInfoUnityEvent : UnityEvent<SurvivorPickInfo>
        {
        }

        public SurvivorPickInfoUnityEvent onSurvivorPicked = new SurvivorPickInfoUnityEvent();
        public UIElementAllocator<SurvivorIconController> survivorIconControllers = new UIElementAllocator<SurvivorIconController>();
        public LocalUser currentLocalUser;

        private SurvivorIconController _pickedIcon;

        private void Start() => Build();

        /// <summary>One icon per survivor, then the first one picked.</summary>
        public void Build()
        {
            List<SurvivorDef> survivors = SurvivorCatalog.orderedSurvivorDefs.ToList();
            int count = survivors.Count;
            for (int i = 0; i < count; i++)
            {
                var icon = new GameObject("SurvivorIcon" + i, typeof(RectTransform), typeof(HGButton), typeof(SurvivorIconController));
                icon.transform.SetParent(transform);
                var controller = icon.GetComponent<SurvivorIconController>();
                controller.hgButton = icon.GetComponent<HGButton>();
                controller.survivorDef = survivors[i];
                survivorIconControllers.elements.Add(controller);
                OnCreateSurvivorIcon(i, controller);
            }
            if (survivorIconControllers.elements.Count > 0) PickIcon(survivorIconControllers.elements[0]);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void OnCreateSurvivorIcon(int index, SurvivorIconController controller) => controller.hgButton.onClick.AddListener(() => PickIcon(controller));

        public void PickIcon(SurvivorIconController newPickedIcon)
        {
            // Picking the picked icon again does nothing, so a listener that picks ends the chain.
            if (_pickedIcon == newPickedIcon) return;
            _pickedIcon = newPickedIcon;
            PreGameController.instance.pickedSurvivor = newPickedIcon.survivorDef;
            if (FindObjectOfType<LoadoutPanelController>() is LoadoutPanelController panel)
            {
                panel.bodyIndex = BodyCatalog.FindBodyIndex(newPickedIcon.survivorDef.bodyPrefab);
                panel.Rebuild();
            }
            // Raised last: a listener's own pick then leaves the panel showing its survivor.
            onSurvivorPicked.Invoke(new SurvivorPickInfo { localUser = currentLocalUser, pickedSurvivor = newPickedIcon.survivorDef });
        }
    }

    public class SurvivorIconController : MonoBehaviour
    {
        public HGButton hgButton;
        public SurvivorDef survivorDef;
    }
}

namespace RoR2.UI
{
    public class UIElementAllocator<T> where T : Component
    {
        public readonly List<T> elements = new List<T>();
    }

    public class HGButton : Button
    {
        public string hoverToken;
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;
    }

    public class MPEventSystem : MonoBehaviour
    {
        public LocalUser localUser;
    }

    public class MPEventSystemLocator : MonoBehaviour
    {
        public MPEventSystem eventSystem;
    }

    /// <summary>One row of skill buttons per skill slot of the picked survivor's body.</summary>
    public class LoadoutPanelController : MonoBehaviour
    {
        public MPEventSystemLocator eventSystemLocator;
        public BodyIndex bodyIndex = BodyIndex.None;
        public readonly List<Row> rows = new List<Row>();

        public void Rebuild()
        {
            rows.Clear();
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex) ?? Array.Empty<GenericSkill>();
            for (int i = 0; i < slots.Length; i++) rows.Add(Row.FromSkillSlot(this, bodyIndex, i, slots[i]));
        }

        public class Row
        {
            public struct Button
            {
                public string titleToken;
                public bool isWip;
                public UnityAction callback;
            }

            public readonly List<Button> buttons = new List<Button>();

            public static Row FromSkillSlot(LoadoutPanelController owner, BodyIndex bodyIndex, int skillSlotIndex, GenericSkill skillSlot)
            {
                var row = new Row();
                Skills.SkillFamily.Variant[] variants = skillSlot.skillFamily.variants;
                for (int i = 0; i < variants.Length; i++)
                {
                    uint variant = (uint)i;
                    row.AddButton(owner, null, variants[i].skillDef.skillNameToken, variants[i].skillDef.skillNameToken + "_DESC", Color.white,
                        () => owner.eventSystemLocator.eventSystem.localUser.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, skillSlotIndex, variant),
                        null, null, false, i);
                }
                return row;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public void AddButton(LoadoutPanelController owner, Sprite icon, string titleToken, string bodyToken, Color tooltipColor, UnityAction callback, string unlockableName, ViewablesCatalog.Node viewableNode, bool isWip = false, int defIndex = -1) =>
                buttons.Add(new Button { titleToken = titleToken, isWip = isWip, callback = callback });
        }
    }

    public class TimerText : MonoBehaviour
    {
        public double seconds;
    }

    public class RunTimerUIController : MonoBehaviour
    {
        public TimerText runStopwatchTimerTextController;

        private void Awake() => runStopwatchTimerTextController = GetComponent<TimerText>();

        /// <summary>Shows the run's stopwatch.</summary>
        private void Update()
        {
            if (Run.instance) runStopwatchTimerTextController.seconds = Run.instance.GetRunStopwatch();
        }
    }

    /// <summary>The in-run HUD, made from its prefab when a stage starts; the scoreboard key (Tab)
    /// opens and closes the scoreboard.</summary>
    public class HUD : MonoBehaviour
    {
        private static GameObject prefab;
        public static readonly List<HUD> readOnlyInstanceList = new List<HUD>();

        public GameObject mainContainer, scoreboardPanel;

        [SystemInitializer]
        private static void Init()
        {
            prefab = Engine.Prefab("HUDSimple", hud =>
            {
                GameObject Child(string name, GameObject parent)
                {
                    var child = new GameObject(name, typeof(RectTransform));
                    child.transform.SetParent(parent.transform);
                    return child;
                }
                var main = Child("MainContainer", hud);
                Child("AllyCardContainer", Child("LeftCluster", Child("MainUIArea", main)));
                var component = hud.AddComponent<HUD>();
                component.mainContainer = main;
                component.scoreboardPanel = Child("ScoreboardPanel", main);
                component.scoreboardPanel.SetActive(false);
            }, typeof(RectTransform));
            Stage.onStageStartGlobal += _ => Instantiate(prefab);
        }

        private void Awake() => readOnlyInstanceList.Add(this);

        private void OnDestroy() => readOnlyInstanceList.Remove(this);

        private void Update()
        {
            // In this stub each press of Tab toggles the scoreboard, unlike the game, which shows
            // it only while the scoreboard button is held.
            if (!Input.GetKeyDown("tab")) return;
            if (scoreboardPanel.activeSelf) DeactivateScoreboard();
            else ActivateScoreboard();
        }

        public void ActivateScoreboard() => scoreboardPanel.SetActive(true);

        public void DeactivateScoreboard() => scoreboardPanel.SetActive(false);
    }

    /// <summary>The pause menu: its skinned buttons resume the run or quit to the title screen.</summary>
    public class PauseScreenController : MonoBehaviour
    {
        private void Awake()
        {
            var panel = new GameObject("GenericMenuButtonPanel", typeof(RectTransform));
            panel.transform.SetParent(transform);
            SimpleDialogBox.AddButton(panel.transform, "GenericMenuButton (Resume)", "PAUSE_RESUME", () => Destroy(gameObject));
            SimpleDialogBox.AddButton(panel.transform, "GenericMenuButton (Quit)", "PAUSE_QUIT_MENU", () => Console.instance.SubmitCmd(null, "disconnect"));
        }
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;

            public TokenParamsPair(string token, params object[] formatParams)
            {
                this.token = token;
                this.formatParams = formatParams;
            }
        }

        public static readonly List<SimpleDialogBox> instancesList = new List<SimpleDialogBox>();
        public TokenParamsPair headerToken, descriptionToken;

        public static SimpleDialogBox Create() => new GameObject("SimpleDialogBox", typeof(RectTransform), typeof(SimpleDialogBox)).GetComponent<SimpleDialogBox>();

        private void Awake() => instancesList.Add(this);

        private void OnDestroy() => instancesList.Remove(this);

        /// <summary>A button named after its label, as the player reads and clicks it.</summary>
        public void AddActionButton(UnityAction action, string token, bool closeAfterAction = true, params object[] formatParams) =>
            AddButton(transform, string.Format(Language.GetString(token), formatParams), token, () =>
            {
                action();
                if (closeAfterAction) Destroy(gameObject);
            });

        public void AddCancelButton(string token, params object[] formatParams) => AddActionButton(() => { }, token, true, formatParams);

        /// <summary>Stand-in only: one of the game's skinned buttons.</summary>
        internal static void AddButton(Transform parent, string name, string token, UnityAction onClick)
        {
            var button = new GameObject(name, typeof(RectTransform), typeof(HGButton), typeof(SkinControllers.ButtonSkinController), typeof(LanguageTextMeshController));
            button.transform.SetParent(parent);
            button.GetComponent<LanguageTextMeshController>().token = token;
            button.GetComponent<HGButton>().onClick.AddListener(onClick);
        }
    }
}

namespace RoR2.UI.SkinControllers
{
    public class ButtonSkinController : MonoBehaviour
    {
    }
}

namespace RoR2.UI.MainMenu
{
    public class BaseMainMenuScreen : MonoBehaviour
    {
        public MainMenuController myMainMenuController;

        public virtual void OnEnter(MainMenuController mainMenuController) => myMainMenuController = mainMenuController;
    }

    public class MainMenuController : MonoBehaviour
    {
        public static MainMenuController instance;
        public static bool wasInMultiplayer;

        public BaseMainMenuScreen titleMenuScreen;
        public HGButton singlePlayerButton;
        public GameObject mainMenuButtonPanel;

        private void Awake() => instance = this;

        /// <summary>Opens the title screen, or the multiplayer menu when coming back from one.</summary>
        private void Start()
        {
            if (!wasInMultiplayer) titleMenuScreen.OnEnter(this);
        }

        /// <summary>Stand-in only: loads the title scene, its button panel laid out as the game does.</summary>
        public static void ShowTitleScreen()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("title");
            UnityEngine.Networking.NetworkServer.active = false;
            var menu = new GameObject("MainMenu", typeof(RectTransform), typeof(MainMenuController));
            var screen = new GameObject("TitleMenu", typeof(RectTransform), typeof(CanvasScaler), typeof(BaseMainMenuScreen));
            screen.transform.SetParent(menu.transform);
            var panel = new GameObject("MainMenuButtonPanel", typeof(RectTransform));
            panel.transform.SetParent(screen.transform);
            var controller = menu.GetComponent<MainMenuController>();
            controller.titleMenuScreen = screen.GetComponent<BaseMainMenuScreen>();
            controller.mainMenuButtonPanel = panel;
            foreach (string name in new[] { "Singleplayer", "Multiplayer", "Music&More", "Extra Game Mode", "Logbook", "Settings", "Quit" })
            {
                var button = new GameObject($"GenericMenuButton ({name})", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(HGButton),
                    typeof(SkinControllers.ButtonSkinController), typeof(LanguageTextMeshController));
                button.transform.SetParent(panel.transform);
                button.GetComponent<LanguageTextMeshController>().token = "TITLE_" + name.ToUpperInvariant().Replace(" ", "").Replace("&", "");
                button.GetComponent<HGButton>().hoverToken = button.GetComponent<LanguageTextMeshController>().token + "_DESC";
            }
            controller.singlePlayerButton = panel.transform.GetChild(0).GetComponent<HGButton>();
            controller.singlePlayerButton.onClick.AddListener(() => Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\""));
        }
    }
}
