// The host's part, and no more: starts the stand-in game, does the mod loader's part (registers the
// plug-ins present and adds Main to a manager object), loads the game, then runs frames and reads
// typed lines: a console command, or `click <object>`, `type <object> <text>`, `key <name>`, `quit`.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoRGauntlet.Example
{
    public static class Host
    {
        /// <summary>
        /// Each plug-in is registered before any of its components exist. BaseUnityPlugin's
        /// constructor looks its GUID up in Chainloader.PluginInfos, and it builds a fresh
        /// PluginInfo only when no entry is there.
        /// </summary>
        public static void Start(bool properSave = false, bool debugToolkit = false, bool scrollableLobbyUI = false)
        {
            Engine.Attach();
            RoR2.RoR2Application.Boot();
            Register("com.bepis.r2api.items", typeof(R2API.ItemAPI));
            if (properSave)
            {
                Register("com.KingEnderBrine.ProperSave", typeof(ProperSave.SaveFile));
                UnityEngine.Object.DontDestroyOnLoad(new GameObject("ProperSave", typeof(ProperSave.ProperSavePlugin)));
            }
            if (debugToolkit)
            {
                Register("iHarbHD.DebugToolkit", typeof(DebugToolkit.Code.MacroSystem));
                UnityEngine.Object.DontDestroyOnLoad(new GameObject("DebugToolkit", typeof(DebugToolkit.Code.MacroSystem)));
            }
            if (scrollableLobbyUI)
            {
                Register("com.KingEnderBrine.ScrollableLobbyUI", typeof(ScrollableLobbyUI.CharacterSelectBarControllerExtra));
                UnityEngine.Object.DontDestroyOnLoad(new GameObject("ScrollableLobbyUI", typeof(ScrollableLobbyUI.ScrollableLobbyUIPlugin)));
            }
            Register(RoRGauntlet.Main.PluginGUID, typeof(RoRGauntlet.Main));
            // Main gets its own object, which survives scene loads like the optional plug-ins'
            // objects. It is added only after every Register call.
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<RoRGauntlet.Main>();
            RoR2.RoR2Application.Load();
            // One frame runs before Start returns, so that frame comes ahead of any typed line.
            Engine.Frame();
        }

        /// <summary>
        /// Registering a GUID a second time replaces its entry. Every entry gets version 1.0.0,
        /// plus the name and file location of the assembly that defines the given type.
        /// </summary>
        private static void Register(string guid, Type type) =>
            Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, type.Assembly.GetName().Name, "1.0.0"), Location = type.Assembly.Location };

        /// <summary>Runs one typed line; false for quit.</summary>
        public static bool Execute(string line)
        {
            // Quoted text counts as one word and loses its quotes; all other words split on
            // whitespace. For example, the line type "Lobby Name" hi gives the words type, Lobby
            // Name and hi.
            string[] words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            string target = words.ElementAtOrDefault(1);
            switch (words.FirstOrDefault())
            {
                case null:
                    return true;
                case "quit":
                    return false;
                // The guarded cases match only when an object of that name exists and has the
                // needed component. Otherwise the bare click and type cases below log a warning.
                case "click" when GameObject.Find(target)?.GetComponent<Button>() is Button button:
                    button.onClick.Invoke();
                    return true;
                case "type" when GameObject.Find(target)?.GetComponent<TMP_InputField>() is TMP_InputField field:
                    // The text is the words from the third on, joined by single spaces. Quotes are
                    // dropped, and runs of spaces outside quotes shrink to one.
                    string text = string.Join(" ", words.Skip(2));
                    // Listeners hear the edit in the order a user's edit would give: selection
                    // with the old text, then the new text, then end of edit.
                    field.onSelect.Invoke(field.text);
                    field.text = text;
                    field.onEndEdit.Invoke(text);
                    return true;
                case "click":
                case "type":
                    Debug.LogWarning($"Nothing to {words[0]} named \"{target}\"");
                    return true;
                case "key":
                    Input.Press(target ?? "");
                    return true;
                default:
                    // Any other first word sends the whole line, quotes included, to the game
                    // console.
                    RoR2.Console.instance.SubmitCmd(null, line);
                    return true;
            }
        }

        public static void Main(string[] args)
        {
            Start(args.Contains("--propersave"), args.Contains("--debugtoolkit"), args.Contains("--scrollablelobbyui"));
            var lines = new ConcurrentQueue<string>();
            // Standard input is read on a background thread so that the frame loop never waits for
            // it. At end of input the thread queues quit, so piped input ends the program.
            new Thread(() =>
            {
                for (string line; (line = System.Console.In.ReadLine()) != null;) lines.Enqueue(line);
                lines.Enqueue("quit");
            }) { IsBackground = true }.Start();
            // Each pass runs every queued line, then one frame, then sleeps FrameTime seconds
            // truncated to whole milliseconds. After quit, any lines still queued are skipped, but
            // one last frame and one last sleep still run.
            for (bool running = true; running; Thread.Sleep((int)(Engine.FrameTime * 1000)))
            {
                while (running && lines.TryDequeue(out string line)) running = Execute(line);
                Engine.Frame();
            }
        }
    }
}
