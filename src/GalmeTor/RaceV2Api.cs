/*
 * Client for the race backend. Each call builds a URL from the current environment's endpoint and
 * sends it with UnityWebRequest inside a coroutine on Main.instance. On success it deserializes
 * the JSON body with Converter.Settings and passes the result on. AddHeaders adds the API key and
 * any stored authorization to every request. Joined, audited and current races are registered with
 * LoadoutHandler, and InvokeSubmitRun later reads that race's lobby code. Web sign-in either waits
 * on WebService's listener or runs a temporary local HttpListener for the authorize page's
 * callback. Failed requests are only logged and never reach the callback.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using Newtonsoft.Json;
using RoRGauntlet;
using RoRGauntlet.Web;
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.Networking;
using Console = RoR2.Console;
using Debug = UnityEngine.Debug;

namespace GalmeTor
{
    sealed class RaceV2Api
    {
        private readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource("GalmeTorV2Api");

        /// <summary>
        /// Reads the environment on each call, so the key follows the current config. The
        /// Authorization header is added only after sign-in or a current-race fetch has stored a
        /// non-empty value in Main.instance.authorization.
        /// </summary>
        private void AddHeaders(UnityWebRequest uwr)
        {
            var apiKey = EnvironmentService.Instance.GetEnvironment().ApiKey;
            uwr.SetRequestHeader("x-api-key", apiKey);
            uwr.SetRequestHeader("Content-Type", "application/json");
            if (!string.IsNullOrEmpty(Main.instance.authorization))
            {
                uwr.SetRequestHeader("Authorization", Main.instance.authorization ?? "");
            }
        }

        /// <summary>
        /// Posts to /user/{username} with no body. On success it saves the returned Id into the
        /// Main.UserId config entry; on failure nothing is saved.
        /// </summary>
        public void SignIn(string username)
        {
            Debug.Log("SignIn(" + username + ")");
            // StartCoroutine needs a MonoBehaviour, and this class has none, so its coroutines run
            // on Main.instance.
            Main.instance.StartCoroutine(this.InvokeSignIn<User>(username, (user) =>
            {
                Debug.Log("Received user Id : " + user.Id);
                Main.UserId.Value = user.Id;
            }));
        }

        /// <summary>
        /// The returned task completes when sign-in ends. With a negotiated WebService port, the
        /// existing listener gets the callback and the task completes on its first SignedIn event.
        /// Otherwise a temporary listener runs on the thread pool.
        /// </summary>
        public Task SignInWeb()
        {
            if (WebService.Instance.NegotiatedPort > 0)
            {
                var tcs = new TaskCompletionSource<object>();
                var webUrl = EnvironmentService.Instance.GetEnvironment().WebUrl;
                Application.OpenURL($"{webUrl}/authorize?callback=http://localhost:{WebService.Instance.NegotiatedPort}/");
                EventHandler<UserInfo> onSignedIn = null;
                // The handler is declared as null first so the lambda can refer to itself. It
                // unsubscribes before completing, so it acts at most once.
                onSignedIn = (_, _) => { WebService.Instance.SignedIn -= onSignedIn; tcs.TrySetResult(null); };
                WebService.Instance.SignedIn += onSignedIn;
                return tcs.Task;
            }

            // This task also completes when no user arrives. Authorization and UserId are set only
            // when a UserInfo came back.
            return Task.Run(async () =>
            {
                UserInfo userInfo = await this.InvokeSignInWeb();
                // The listener has logged why no user came.
                if (userInfo == null) return;
                if (Debug.IsLoggingEnabled()) Debug.LogWarning("Received user Id from web: " + userInfo.User.Id);
                Debug.LogWarning("Login successful: " + userInfo.User.Username);
                // The auth object is serialized to JSON, UTF-8 encoded and base64 encoded with the
                // padding stripped. For example, 4 bytes encode to 8 characters ending in ==,
                // which leaves 6.
                var base64auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(Serializer.ToJson(userInfo.Auth))).Replace("=","");
                Main.instance.authorization = base64auth;
                Main.UserId.Value = userInfo.User.Id;
            });
        }

        /// <summary>
        /// Serialized by Newtonsoft as the JSON body of the join PUT, with Password and Team as
        /// property names.
        /// </summary>
        private sealed class JoinLobbyRequest
        {
            public string Password { get; set; }
            public int Team { get; set; }
        }

        /// <summary>
        /// Sends a PUT to /race/{lobbyCode}/join with the password and team. Unlike GetRaceData,
        /// the code keeps its case in the URL; only the log line is upper-cased. On success the
        /// race is registered with LoadoutHandler before onDone runs.
        /// </summary>
        public IEnumerator JoinLobby(string lobbyCode, string lobbyPassword, Action<Race> onDone, int team = 0)
        {
            _log.LogInfo("JoinLobby(" + lobbyCode.ToUpper() + ")");
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            var joinEndpoint = endpoint + "/race/" + lobbyCode + "/join";
            var request = new JoinLobbyRequest
            {
                Password = lobbyPassword,
                Team = team
            };
            using (var uwr = UnityWebRequest.Put(joinEndpoint, JsonConvert.SerializeObject(request)))
            { 
                AddHeaders(uwr);

                yield return uwr.SendWebRequest();

                // Only ConnectionError and ProtocolError count as failures. Any other result is
                // treated as success and its body parsed as a Race.
                if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                    uwr.result == UnityWebRequest.Result.ProtocolError)
                {
                    _log.LogError("Error while joining lobby : " + uwr.error);
                    Debug.Log("Error while joining lobby : " + uwr.error);
                }
                else
                {
                    var race = JsonConvert.DeserializeObject<Race>(uwr.downloadHandler.text, Converter.Settings);
                    LoadoutHandler.Instance.RegisterRace(race);
                    Debug.Log("Joined lobby '" + lobbyCode + "'");
                    onDone(race);
                }
            }
        }
        
        /// <summary>
        /// Fetches a race by numeric id, registers it, then starts hosting a ClassicRun. From the
        /// main menu the host command runs at once. Elsewhere the game disconnects first, and an
        /// OnEnter hook submits the command when a main menu screen is entered.
        /// </summary>
        public void AuditLobby(long id)
        {
            Main.instance.StartCoroutine(Instance.GetRaceById<Race>(id, (race) =>
            {
                LoadoutHandler.Instance.RegisterRace(race);
                if (MainMenuController.instance)
                {
                    Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"");
                }
                else
                {
                    void HookMainMenuOnEnter(On.RoR2.UI.MainMenu.BaseMainMenuScreen.orig_OnEnter orig, BaseMainMenuScreen self, MainMenuController controller)
                    {
                        // orig runs first so the menu screen finishes entering before the
                        // transition command is submitted. The hook then removes itself, so it
                        // fires only once.
                        orig.Invoke(self, controller);
                        Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0; \"");
                        On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter -= HookMainMenuOnEnter;
                    }
                    On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter -= HookMainMenuOnEnter;
                    On.RoR2.UI.MainMenu.BaseMainMenuScreen.OnEnter += HookMainMenuOnEnter;
                    Console.instance.SubmitCmd(null, "transition_command \"disconnect; \"");
                }
                Debug.Log($"Auditing lobby: {id}");
            }));
        }
                
        /// <summary>
        /// Sends GET /race?id={id} and passes the body, deserialized as T, to onDone. Errors are
        /// only logged.
        /// </summary>
        private IEnumerator GetRaceById<T>(long id, Action<T> onDone)
        {
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            var getEndpoint = $"{endpoint}/race?id={id}";
            using var uwr = UnityWebRequest.Get(getEndpoint);
            AddHeaders(uwr);
            yield return uwr.SendWebRequest();

            if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                uwr.result == UnityWebRequest.Result.ProtocolError)
            {
                _log.LogError("Error trying to fetch race data : " + uwr.error);
            }
            else
            {
                _log.LogInfo("Updated race data fetched : " + uwr.downloadHandler.text);
                var race = JsonConvert.DeserializeObject<T>(uwr.downloadHandler.text, Converter.Settings);
                onDone(race);
            }
        }

        public IEnumerator GetRaceData<T>(string lobbyCode, Action<T> onDone)
        {
            // A null or empty code ends the coroutine at once without calling onDone.
            if (string.IsNullOrEmpty(lobbyCode))
            {
                _log.LogWarning("Can't get race data from null or empty lobby code");
                yield break;
            }
            
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            // The code is upper-cased in the URL, so abcd requests /race/ABCD.
            var getEndpoint = $"{endpoint}/race/{lobbyCode.ToUpper()}";
            using (UnityWebRequest uwr = UnityWebRequest.Get(getEndpoint))
            {
                AddHeaders(uwr);
                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                    uwr.result == UnityWebRequest.Result.ProtocolError)
                {
                    _log.LogError("Error trying to fetch race data : " + uwr.error);
                }
                else
                {
                    _log.LogInfo("Updated race data fetched : " + uwr.downloadHandler.text);
                    var race = JsonConvert.DeserializeObject<T>(uwr.downloadHandler.text, Converter.Settings);
                    onDone(race);
                }
            }
        }

        /// <summary>
        /// Logs the submission as JSON and starts the send without waiting for it. The outcome
        /// shows only in the log.
        /// </summary>
        public void SubmitRun(RunSubmission runSubmission)
        {
            _log.LogInfo("SubmitRun(" + Serializer.ToJson(runSubmission) + ")");
            Main.instance.StartCoroutine(this.InvokeSubmitRun(runSubmission));
        }

        private IEnumerator InvokeSignIn<T>(string username, Action<T> onDone)
        {
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            // The username is appended to the path as given, without escaping.
            var signInEndpoint = endpoint + "/user/" + username;
            using (var uwr = UnityWebRequest.Post(signInEndpoint, null as string))
            {
                AddHeaders(uwr);
                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                    uwr.result == UnityWebRequest.Result.ProtocolError)
                {
                    _log.LogError("Error during login : " + uwr.error);
                }
                else
                {
                    _log.LogInfo("Login success : " + uwr.downloadHandler.text);
                    var user = JsonConvert.DeserializeObject<T>(uwr.downloadHandler.text, Converter.Settings);
                    onDone(user);
                }
            }
        }

        /// <summary>
        /// Returns the UserInfo that the authorize page posts to a local HttpListener. It returns
        /// null if no port was bound or the request is not a JSON POST. The finally block disposes
        /// the listener on every path.
        /// </summary>
        private async Task<UserInfo> InvokeSignInWeb()
        {
            HttpListener listener = new HttpListener();
            try
            {
                bool hasBoundPort = false;
                // Ports are tried upward from 49152, the start of the dynamic range, until Start
                // succeeds. The break keeps port at the bound value used in the callback URL.
                int port = 49152;
                for (; port < 65536 && !hasBoundPort; port++)
                {
                    try
                    {
                        listener.Prefixes.Add($"http://localhost:{port}/");
                        listener.Start();
                        hasBoundPort = true;
                        if (Debug.IsLoggingEnabled()) Debug.Log($"Listening for user on port {port}");
                        break;
                    }
                    catch (Exception e)
                    {
                        // Clearing the prefixes drops the one that failed, so the next attempt
                        // registers only the next port.
                        listener.Prefixes.Clear();
                        if (Debug.IsLoggingEnabled())
                            Debug.Log($"Couldn't bind port: {port}. {e.Message}");
                    }
                }
                
                var webUrl = EnvironmentService.Instance.GetEnvironment().WebUrl;
                Application.OpenURL($"{webUrl}/authorize?callback=http://localhost:{port}/");
                if (hasBoundPort)
                {
                    Debug.Log("Check for browser opening!");
                    Debug.Log($"If the browser doesn't open automatically you should open {webUrl}/authorize?callback=http://localhost:{port}/");
                    
                    var context = await listener.GetContextAsync();

                    string origin = context.Request.Headers.Get("origin");

                    void AddResponseHeaders(HttpListenerResponse response) => WebService.addCorsHeaders(origin, response);

                    // A cross-origin JSON post is preceded by an OPTIONS preflight. That request
                    // gets only the CORS headers and is closed, and the next request is awaited as
                    // the real one.
                    if (context.Request.HttpMethod == HttpMethod.Options.Method)
                    {
                        AddResponseHeaders(context.Response);
                        context.Response.OutputStream.Close();
                        context = await listener.GetContextAsync();
                    }

                    AddResponseHeaders(context.Response);

                    // The Content-Type must equal application/json exactly, so a value with a
                    // charset parameter falls to the not-JSON branch and null is returned.
                    if (context.Request.HttpMethod == HttpMethod.Post.Method &&
                        context.Request.ContentType == "application/json")
                    {
                        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                        {
                            var userInfo = JsonConvert.DeserializeObject<UserInfo>(await reader.ReadToEndAsync());
                            // Answered before the listener is disposed, so the page's post succeeds.
                            context.Response.Close();
                            return userInfo;
                        }
                    }
                    else
                    {
                        Debug.Log("Response was not Json");
                    }
                }
                else
                {
                    if (Debug.IsLoggingEnabled()) Debug.LogError("Failed to start the server.");
                }

                return null;
            }
            finally
            {
                (listener as IDisposable)?.Dispose();
            }
        }

        public IEnumerator InvokeSubmitRun(RunSubmission runSubmission)
        {
            // Needs a race already registered with LoadoutHandler, because its lobby code forms
            // the submit URL.
            var lobbyCode = LoadoutHandler.Instance.Race.LobbyCode;
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            var submissionEndpoint = endpoint + "/race/" + lobbyCode + "/submitRun";
            _log.LogDebug("Submit endpoint " + submissionEndpoint);
            var postData = JsonConvert.SerializeObject(runSubmission);
            _log.LogDebug("post data : " + postData);
            // The run is sent as the JSON body of a PUT to /race/{lobbyCode}/submitRun.
            using (var uwr = UnityWebRequest.Put(submissionEndpoint, postData))
            {
                AddHeaders(uwr);

                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                    uwr.result == UnityWebRequest.Result.ProtocolError)
                {
                    _log.LogError("Error while submitting run : " + uwr.error);
                    _log.LogError($"getError : {uwr.GetError()}");
                    // On failure each response header is logged on its own line after the error.
                    foreach (var header in uwr.GetResponseHeaders())
                    {
                        _log.LogError($"Response header > {header.Key} : {header.Value}");
                    }
                }
                else
                {
                    _log.LogInfo("Submit completed: " + uwr.downloadHandler.text);
                }
            }
        }

        /// <summary>
        /// Get the current user's in progress race
        /// </summary>
        public void JoinCurrentRace(Action<Race> onDone)
        {
            // Once /race/current answers, this stores the Authorization value, registers the race
            // and calls onDone, in that order.
            Main.instance.StartCoroutine(this.InvokeGetUsersCurrentRace<Race>((race, auth) =>
            {
                Main.instance.authorization = auth;
                LoadoutHandler.Instance.RegisterRace(race);
                Debug.Log($"Race successfully received : {race}");
                Debug.Log("Joined lobby '" + race.LobbyCode + "'");
                onDone(race);
            }));
        }

        /// <summary>
        /// GETs /race/current and hands onDone the race together with the Authorization header read
        /// from this same request, which is the value AddHeaders set from
        /// Main.instance.authorization.
        /// </summary>
        private IEnumerator InvokeGetUsersCurrentRace<T>(Action<T, string> onDone)
        {
            var endpoint = EnvironmentService.Instance.GetEnvironment().Endpoint;
            var getEndpoint = $"{endpoint}/race/current";
            _log.LogDebug("GetUsersCurrentRace endpoint " + getEndpoint);
            Debug.Log("GetUsersCurrentRace endpoint " + getEndpoint);
            using (UnityWebRequest uwr = UnityWebRequest.Get(getEndpoint))
            {
                AddHeaders(uwr);
                yield return uwr.SendWebRequest();

                if (uwr.result == UnityWebRequest.Result.ConnectionError ||
                    uwr.result == UnityWebRequest.Result.ProtocolError)
                {
                    _log.LogError("Error trying to fetch race data : " + uwr.error);
                }
                else
                {
                    _log.LogInfo("Updated race data fetched : " + uwr.downloadHandler.text);
                    var race = JsonConvert.DeserializeObject<T>(uwr.downloadHandler.text, Converter.Settings);
                    var auth = uwr.GetRequestHeader("Authorization");
                    onDone(race, auth);
                }
            }
        }

        public static RaceV2Api Instance { get; } = new();
    }
}
