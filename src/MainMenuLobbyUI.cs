/*
 * Reworks the title screen for racing: it adds a cloned "Join Race" button, puts a lobby code box
 * where the Multiplayer button was, and removes two buttons. Its hooks are attached in Awake and
 * never removed. It also relabels the single-player entry "Play Offline" after language load, and
 * makes Eclipse 8 an included default difficulty choice. The typed code is kept in
 * _lobbyCodeUserInput and passed to Main.JoinLobby when the join button is clicked; clicking
 * single-player instead disables the gauntlet object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using RoR2.UI.MainMenu;
using RoR2.UI.SkinControllers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using Newtonsoft.Json.Linq;

namespace RoRGauntlet
{
    public sealed class MainMenuLobbyUI : MonoBehaviour
    {
        //Store their input here.
        private string _lobbyCodeUserInput;

        private void Awake()
        {
            On.RoR2.Language.Init += Language_Init;
            On.RoR2.UI.MainMenu.MainMenuController.Start += MainMenuController_Start;

            // After orig builds the difficulty rule, the Eclipse8 choice is un-excluded and set as
            // the default, so the rule starts on it.
            On.RoR2.RuleDef.FromDifficulty += (orig) =>
            {
                var ruleDef = orig();
                var choiceDef = ruleDef.choices.Find((choice) => choice.difficultyIndex == DifficultyIndex.Eclipse8);
                choiceDef.excludeByDefault = false;
                ruleDef.defaultChoiceIndex = choiceDef.localIndex;
                return ruleDef;
            };
        }

        //After Start has run, do this. AKA, after most of the elements are created and we're safe to modify them.
        private void MainMenuController_Start(On.RoR2.UI.MainMenu.MainMenuController.orig_Start orig, RoR2.UI.MainMenu.MainMenuController self)
        {
            MainMenuController.wasInMultiplayer = false;
            orig(self);

            //Create the race join button on the main menu panel.
            MakeJoinRaceButton(self.titleMenuScreen, self);

            //Create the text box for the user to input their lobby code.
            CreateInputField(self.titleMenuScreen);

            // Runs last, after the clone and the input box have taken sibling indices 1 and 2.
            RemoveUselessButtons(self.titleMenuScreen);
        }

        private static IEnumerator Language_Init(On.RoR2.Language.orig_Init orig)
        {
            // Waits for the original initialization to finish, so currentLanguage exists before
            // the token is overwritten.
            yield return orig();
            Language.currentLanguage.SetStringByToken("TITLE_SINGLEPLAYER", "Play Offline");
        }

        private static void RemoveUselessButtons(BaseMainMenuScreen self)
        {
            GameObject musicButton = self.myMainMenuController.mainMenuButtonPanel.FindObject("GenericMenuButton (Music&More)");
            GameObject extraGameModeButton = self.myMainMenuController.mainMenuButtonPanel.FindObject("GenericMenuButton (Extra Game Mode)");
            // Destroys neither unless both are found, so the menu is left untouched if either name
            // is missing.
            if (musicButton == null || extraGameModeButton == null)
                return;
            UnityEngine.Object.Destroy(musicButton);
            UnityEngine.Object.Destroy(extraGameModeButton);
        }

        private void MakeJoinRaceButton(BaseMainMenuScreen self, MainMenuController controller)
        {
            //Copy Single Player Button
            if (!controller.singlePlayerButton.TryGetComponent(out ButtonSkinController baseButton))
            {
                Debug.Log("No Buttons Found, skipping UI creation.");
                return;
            }

            // The clone shares the single-player button's parent and moves to sibling index 1, the
            // second slot in the panel.
            var joinButton = UnityEngine.Object.Instantiate(baseButton.gameObject, baseButton.gameObject.transform.parent);
            joinButton.name = "JoinRaceButton";
            joinButton.transform.SetSiblingIndex(1);

            //Set JoinButton Text
            if (joinButton.TryGetComponent(out LanguageTextMeshController text))
            {
                // The literal text is assigned as the token.
                text.token = "Join Race";
            }

            //Set JoinButton hover token
            if (joinButton.TryGetComponent(out HGButton joinButtonButton))
            {
                joinButtonButton.hoverToken = "Enter a lobby code to compete against other players.";
            }
            else
            {
                // Without an HGButton the clone can't be wired, so it is removed; the
                // single-player listener below is then not added either.
                UnityEngine.Object.Destroy(joinButton);
                return;
            }

            //if singleplayer is clicked, disable the Gauntlet
            controller.singlePlayerButton.onClick.AddListener(delegate ()
            {
                Main.instance.DisableGauntlet();
            });

            // Replacing the event drops any listeners copied with the clone, so a click runs only
            // the JoinLobby listener; the run itself starts later, from JoinLobby's console
            // command.
            joinButtonButton.onClick = new Button.ButtonClickedEvent();
            //add a button listener for normal singlePlayerButtonBehavior and Join Lobby stuff.
            joinButtonButton.onClick.AddListener(delegate ()
            {
                // Reads the field at click time, so the latest code stored by onEndEdit is used;
                // null or empty makes JoinLobby join the current race instead.
                Main.instance.JoinLobby(_lobbyCodeUserInput);
            });
        }

        private void CreateInputField(BaseMainMenuScreen self)
        {
            GameObject genericMenuButtonMultiplayer = self.myMainMenuController.mainMenuButtonPanel.FindObject("GenericMenuButton (Multiplayer)");
            if (genericMenuButtonMultiplayer == null)
            {
                Debug.Log("genericMenuButtonMultiplayer Not here");
                return;
            }

            // The scaler is disabled while the box is assembled and turned back on at the end.
            CanvasScaler canvasScaler = self.GetComponent<CanvasScaler>();
            canvasScaler.enabled = false;

            // Let's make an input box for people to type the lobby code in.
            var joinCode = new GameObject("GenericMenuButton (LobbyInput)");
            // Built inactive so the components added below, TMP_InputField included, are
            // configured before they enable; it is activated near the end.
            joinCode.SetActive(false);

            joinCode.AddComponent<CanvasRenderer>().GetCopyOf(genericMenuButtonMultiplayer.GetComponent<CanvasRenderer>());
            joinCode.AddComponent<RectTransform>().GetCopyOf(genericMenuButtonMultiplayer.GetComponent<RectTransform>());
            Image renderer = joinCode.AddComponent<Image>();
            renderer.GetCopyOf(genericMenuButtonMultiplayer.GetComponent<Image>());
            renderer.color = new Color(0.3f, 0.3f, 0.3f);

            Transform joinTransform = joinCode.transform;
            joinTransform.SetParent(genericMenuButtonMultiplayer.transform.parent);
            // Destroy is deferred to the end of the frame, so the multiplayer button is still one
            // of the siblings when index 2 is set.
            UnityEngine.Object.Destroy(genericMenuButtonMultiplayer);
            joinTransform.SetSiblingIndex(2);

            // Add text to it.
            var inputText = new GameObject("LobbyInput Text");
            inputText.AddComponent<RectTransform>().localPosition = new Vector3(-48f, -12f, 0f);
            inputText.AddComponent<CanvasRenderer>();

            TextMeshProUGUI textComponent = inputText.AddComponent<TextMeshProUGUI>();
            textComponent.text = "Input Code...";
            // The low alpha dims the prompt text; selecting the box raises it to 0.75.
            textComponent.alpha = 0.4f;
            textComponent.overflowMode = TextOverflowModes.Ellipsis;
            textComponent.fontSize = 24;
            inputText.transform.SetParent(joinTransform);


            TMP_InputField inputField = joinCode.AddComponent<TMP_InputField>();
            // The same text component shows both the "Input Code..." prompt and what is typed, as
            // no separate placeholder is assigned.
            inputField.textComponent = textComponent;

            //Gets the entered text.
            inputField.onEndEdit.AddListener(delegate (string input) { 
                // Stored only when editing ends, not on each keystroke.
                _lobbyCodeUserInput = input;
            });
            //after selecting, allows the text to be changed and changes the text to 'card' color.
            inputField.onSelect.AddListener(delegate (string _)
            {
                textComponent.alpha = 0.75f;
                inputField.m_PreventCallback = false;
            });
            //cancels restriction on editing.
            inputField.m_PreventCallback = true;
            // WaitOneFrame ends after a single frame; m_PreventCallback, set just above, stays
            // true until the first onSelect clears it.
            inputField.m_DragCoroutine = StartCoroutine(WaitOneFrame());
            joinCode.SetActive(true);

            canvasScaler.enabled = true;
        }

        /// <summary>
        /// Yields once and returns, so a coroutine running it finishes one frame after it starts.
        /// </summary>
        internal static IEnumerator WaitOneFrame()
        {
            yield return null;
        }
    }
}
