/*
 * Registers console commands for race sign-in, environment choice, team choice, joining, auditing
 * and sign-out, plus a lunar-shop switch. Most of them call the RaceV2Api singleton and read or
 * write Main's configured values. set_team stores a static team that join_race falls back to when
 * it gets no team argument. A successful join registers the race with LoadoutHandler and submits a
 * transition command that starts a ClassicRun as host.
 */
using System;
using RoR2;
using GalmeTor;
using UnityEngine;


namespace RoRGauntlet;

internal static class SetupCommands
{
    // The team set_team keeps for join_race calls that give none.
    private static int _team;

    [ConCommand(commandName = "sign_in", flags = ConVarFlags.None, helpText = "Sign into the race using your twitch/youtube username. 'sign_in [Username]'")]
    static void SignIn(ConCommandArgs args)
    {
        LogEnv();
        var raceApi = RaceV2Api.Instance;
        var user = args.TryGetArgString(0);
        // A missing or empty name signs in through the web flow; otherwise sign-in is by the given
        // name.
        if(string.IsNullOrEmpty(user))
        {
            raceApi.SignInWeb();
        }
        else
        {
            raceApi.SignIn(user);
        }
    }

    [ConCommand(commandName = "set_env", flags = ConVarFlags.None, helpText = "Set your environment. use 'prd' or 'dev'")]
    static void SetEnvironment(ConCommandArgs args)
    {
        LogEnv();
        // Only a valid name replaces the configured environment; "dbg" is accepted though the help
        // text lists only 'prd' and 'dev'.
        var env = args.GetArgString(0).ToLower();
        if (!env.Equals("prd") && !env.Equals("dev") && !env.Equals("dbg"))
        {
            Debug.LogError("Invalid environment. Use 'prd' or 'dev'");
        }
        else
        {
            Main.EnvironmentName.Value = env;
            Debug.Log("Environment set to : " + env);
        }
    }

    [ConCommand(commandName = "set_team", flags = ConVarFlags.None, helpText = "Set your team number. Usage: set_team [team_number]")]
    static void SetTeam(ConCommandArgs args)
    {
        LogEnv();
        // Saved for later joins, e.g. set_team 2 followed by join_race ABC joins team 2.
        var team = _team = args.GetArgInt(0);
        Log.Info($"Team number has been set to : {team}");
    }

    [ConCommand(commandName = "join_race", flags = ConVarFlags.None, helpText = "Join a race. Team 1 is the red team, team 2 is the blue team. Usage: join_race <lobby_code> [team] [password]")]
    static async void JoinRace(ConCommandArgs args)
    {
        LogEnv();
        var raceApi = RaceV2Api.Instance;
        var lobbyCode = args.TryGetArgString(0);
        var team = args.TryGetArgInt(1);
        var password = args.TryGetArgString(2);
        // Both a stored user ID and an authorization value are needed to count as signed in.
        var notAuthenticated = string.IsNullOrEmpty(Main.UserId.Value) || string.IsNullOrEmpty(Main.instance.authorization);


        if (string.IsNullOrEmpty(lobbyCode))
        {
            // Joining the current race doesn't sign in by itself; without a session it only prints
            // a hint.
            if (notAuthenticated)
            {
                Debug.Log("Can't join active lobby without a user ID; please `sign_in` first");
                return;
            }
            Debug.Log("Joining current race");
            raceApi.JoinCurrentRace((race) =>
            {
                LoadoutHandler.Instance.RegisterRace(race!);
                RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"", false);
            });

        }
        else
        {
            if (notAuthenticated)
            {
                Debug.Log("No user session: signing in first");
                // Awaited so the lobby join starts only after the sign-in task completes.
                await raceApi.SignInWeb();
            }
            Main.instance.StartCoroutine(
                raceApi.JoinLobby(lobbyCode, password, (race) =>
                {
                    LoadoutHandler.Instance.RegisterRace(race!);
                    RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"", false);
                }, team ?? _team));
        }

    }

    [ConCommand(commandName = "audit_race", flags = ConVarFlags.None, helpText = "Audit a race. Usage: audit_race <race id>")]
    static void AuditRace(ConCommandArgs args)
    {
        var raceApi = RaceV2Api.Instance;
        ulong raceId = args.GetArgULong(0);
        raceApi.AuditLobby((long)raceId);
    }

    [ConCommand(commandName = "sign_out", flags = ConVarFlags.None, helpText = "Sign out of the race using your twitch/youtube username. 'sign_out [Username]'")]
    static void SignOut(ConCommandArgs args)
    {
        // Clears only the stored user ID; the argument isn't read.
        Main.UserId.Value = "";
    }

    [ConCommand(commandName = "enable_lunars", helpText = "For internal use only.")]
    private static void EnableLunars(ConCommandArgs args = default)
    {
        // Disables the LunarShopConfiguration component on the gauntlet object; the default
        // argument lets this be called without console arguments.
        Main.instance._gauntletGameObject.GetComponent<LunarShopConfiguration>().enabled = false;
    }

    private static void LogEnv()
    {
        var env = Main.EnvironmentName.Value;
        Debug.Log("Current environment : " + env);
    }
}
