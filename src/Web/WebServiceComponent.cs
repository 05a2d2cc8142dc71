/*
 * Runs a web service while the component is enabled and handles its events. Sign-in stores an
 * encoded auth token and user id on Main. A race join passes the lobby code to RaceV2Api; its
 * callback sets the user's loadout and hosts a ClassicRun, first disconnecting and deferring
 * hosting to the next main-menu entry when not at the menu.
 */
using System;
using RoR2.UI;
using GalmeTor;
using UnityEngine;
using Console = RoR2.Console;
using MainMenu = RoR2.UI.MainMenu;

namespace RoRGauntlet.Web
{
    public sealed class WebServiceComponent : MonoBehaviour
    {
        private void OnEnable()
        {
            WebService.Instance.Startup();
            WebService.Instance.SignedIn += OnSignedIn;
            WebService.Instance.JoinRace += OnJoinRace;
        }

        private void OnDisable()
        {
            WebService.Instance.Shutdown();
            WebService.Instance.SignedIn -= OnSignedIn;
            WebService.Instance.JoinRace -= OnJoinRace;
        }

        private static void OnJoinRace(object sender, string lobbyCode)
        {
            // Read before the coroutine starts, so the callback uses the user id as it was when
            // the join began.
            var userId = Main.UserId.Value;
            Main.instance.StartCoroutine(RaceV2Api.Instance.JoinLobby(lobbyCode, null, race =>
            {
                Main.CurrentLoadout.Value = race.GetCurrentLoadoutIndex(userId);
                LoadoutHandler.Instance.RegisterRace(race);
                // Unity's bool conversion gives false when no controller instance exists or it has
                // been destroyed.
                bool inMainScreen = MainMenu.MainMenuController.instance;
                if (!inMainScreen)
                {
                    // Removing first keeps the hook from being attached twice when several joins
                    // arrive before the menu is reached.
                    On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter -= HookMainMenuOnEnter;
                    On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter += HookMainMenuOnEnter;
                    Console.instance.SubmitCmd(null, "transition_command \"disconnect; \"", true);
                    return;
                }
                Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"", true);
            }, 0));
        }

        private static void OnSignedIn(object sender, UserInfo e)
        {
            Log.Info($"Received user Id from web: {e.User.Id}");
            string base64JsonWebToken =
                Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(
                        GalmeTor.Serializer.ToJson(e.Auth)))
                    .Replace("=", "");
            Main.instance.authorization = base64JsonWebToken;
            Main.UserId.Value = e.User.Id;
        }


        internal static void HookMainMenuOnEnter(On.RoR2.UI.MainMenu.BaseMainMenuScreen.orig_OnEnter orig,
            MainMenu.BaseMainMenuScreen self, MainMenu.MainMenuController controller)
        {
            orig(self, controller);
            Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"", true);
            // Unhooks itself so that only the first menu entry after the disconnect starts
            // hosting.
            On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter -= HookMainMenuOnEnter;
        }
    }
}
