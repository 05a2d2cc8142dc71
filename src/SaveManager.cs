/*
 * Hands out Xoroshiro128Plus generators cached under a key built from the caller's file name and a
 * number, so repeated requests return the same advancing instance during a run. The cache is
 * cleared when a run is destroyed. When ProperSave is loaded, each generator's two state words are
 * written into saves and restored before the run regenerates its stage RNG.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using ProperSave;
using ProperSave.Data;
using R2API;
using RoR2;
using UnityEngine;

namespace RoRGauntlet
{
    public sealed class SaveManager : MonoBehaviour
    {
        private static readonly Dictionary<string, Xoroshiro128Plus> cache = new Dictionary<string, Xoroshiro128Plus>();

        internal const string separator = "#";

        /// <summary>
        /// Keys on the caller's file and the seed, and seeds a new generator directly with that
        /// seed. For example, seed 42 requested from OrderedTransformationGenerator.cs gives the
        /// key "OrderedTransformationGenerator#42".
        /// </summary>
        public static Xoroshiro128Plus RNG(ulong seed, [CallerFilePath] string path = null)
        {
            return RNG(null, seed, path);
        }

        public static Xoroshiro128Plus RNG(Xoroshiro128Plus parent, [CallerLineNumber] ulong number = 0uL, [CallerFilePath] string identifier = null)
        {
            identifier = $"{Path.GetFileNameWithoutExtension(identifier)}{separator}{number}";

            if (cache.ContainsKey(identifier))
            {
                Log.Info($"Using cached state for `{identifier}`.");
            }
            else
            {
                // A cached key returns the stored generator without drawing from parent, so the
                // parent only advances on the first request.
                cache[identifier] = new Xoroshiro128Plus(parent?.nextUlong ?? number);
            }

            return cache[identifier];
        }

        protected void Start()
        {
            Run.onRunDestroyGlobal += _ =>
            {
                cache.Clear();
            };

            if (Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ProperSave"))
            {
                // Inject is kept out of line so ProperSave types are only resolved when the plugin
                // is present.
                Inject();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Inject()
        {
            SaveFile.OnGatherSaveData += OnGatherSaveData;
            Loading.OnLoadingStarted += OnLoadingStarted;
        }

        private void OnGatherSaveData(Dictionary<string, object> data)
        {
            foreach (KeyValuePair<string, Xoroshiro128Plus> generator in cache)
            {
                data[generator.Key] = (generator.Value.state0, generator.Value.state1);
            }
        }

        private void OnLoadingStarted(SaveFile save)
        {
            string typeName = typeof((ulong, ulong)).AssemblyQualifiedName;
            foreach (KeyValuePair<string, ModdedData> kvp in save.ModdedData)
            {
                // Only tuple-typed entries are restored, which skips other "#" keys such as the
                // queued transformation lists.
                if (kvp.Key.Contains(separator) && typeName == kvp.Value.ObjectType)
                {
                    (ulong savedState0, ulong savedState1) = save.GetModdedData<(ulong, ulong)>(kvp.Key);
                    cache[kvp.Key] = new Xoroshiro128Plus(0uL)
                    {
                        state0 = savedState0,
                        state1 = savedState1
                    };
                }
            }

            // Declared before it is assigned so the lambda can unsubscribe itself. It therefore
            // runs once, on the first stage RNG generation after loading.
            On.RoR2.Run.hook_GenerateStageRNG generateStageRng = null;
            generateStageRng = (orig, self) =>
            {
                SceneDef scene = SceneCatalog.GetSceneDefFromSceneName(save.RunData.sceneName);
                On.RoR2.Run.GenerateStageRNG -= generateStageRng;
                if (scene != null && (scene.stageOrder < 0 || 6 < scene.stageOrder))
                {
                    Loading.CurrentSave.LoadPlayers();
                    Loading.CurrentSave.PlayersData.Clear();
                    StageRNG.GenerateHiddenRealm(self, scene.baseSceneName);
                    return;
                }

                orig.Invoke(self);
            };
            On.RoR2.Run.GenerateStageRNG += generateStageRng;
        }
    }
}
