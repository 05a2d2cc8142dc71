/*
 * Attaches three helper components to game prefabs when the game's systems initialize.
 * TinkerProjectileRngProvider goes on the "TinkerWave" projectile after the projectile catalog is
 * ready, and SeededTinkerRerollController goes on networked prefabs that carry
 * TinkerableObjectAttributes. SolusPathPortalTracker is added to the portal prefab once its
 * asynchronous load finishes. Each spawned instance then picks up its behaviour from Awake or
 * OnEnable.
 */
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using HG;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoRGauntlet.Utilities.Extensions;

namespace RoRGauntlet {
    public sealed class TinkerProjectileRngProvider : MonoBehaviour {
        public Xoroshiro128Plus DebuffRng;

        [SystemInitializer(typeof(ProjectileCatalog))]
        static void Init() {
            // Runs only after ProjectileCatalog has initialized, so that the name lookup can
            // resolve.
            var prefab = ProjectileCatalog.GetProjectilePrefab(ProjectileCatalog.FindProjectileIndex("TinkerWave"));
            if(prefab) {
                prefab.EnsureComponent<TinkerProjectileRngProvider>();
            } else Log.Error("Failed to find Tinker projectile");
        }
        
        void Awake() {
            if(DLC3.Instance) {
                var rng = DLC3.Instance.GetNextTinkerProjectileRng();
                // Each projectile gets its own generator, seeded with one draw from the generator
                // DLC3.Instance hands out, so the projectiles' debuff rolls follow that shared
                // sequence.
                if(rng != null) DebuffRng = new(rng.nextUlong);
            }
            if(DebuffRng == null) Log.Warning("Failed to initialize tinker projectile rng");
        }
    }
    
    public sealed class SeededTinkerRerollController : MonoBehaviour {
        [SerializeField]
        private int _rngId;
        public int RngId => _rngId;

        [SystemInitializer]
        static void Init() {
            // The fixed seed and the enumeration order of networkedObjectPrefabs decide which id
            // each prefab receives, so the ids repeat between launches as long as that order stays
            // the same.
            Xoroshiro128Plus rng = new(0x8FF6D67D8);
            foreach(var prefab in ContentManager.networkedObjectPrefabs) {
                // The second check leaves any id that was already assigned unchanged.
                if(prefab.GetComponent<TinkerableObjectAttributes>() && !prefab.GetComponent<SeededTinkerRerollController>()) {
                    prefab.AddComponent<SeededTinkerRerollController>()._rngId = rng.nextInt;
                }
            }
        }
    }
    
    public sealed class SolusPathPortalTracker : MonoBehaviour {
        [SystemInitializer]
        private static void Init() {
            AsyncOperationHandle<GameObject> handle = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC3/HardwareProgPortal.prefab");
            // The component is attached only after the load completes, so portals spawned before
            // that have no tracker.
            handle.Completed += (handle) => {
                if(!handle.IsValid() || handle.Status != AsyncOperationStatus.Succeeded || !handle.Result) {
                    Log.Error($"Failed to load solus portal prefab: {(handle.IsValid()? (object)handle.OperationException : "invalid handle")}");
                    return;
                }
                handle.Result.EnsureComponent<SolusPathPortalTracker>();
            };
        }
        
        /// <summary>
        /// Registration lasts only while the component is enabled, so InstanceTracker lists the
        /// live portals.
        /// </summary>
        private void OnEnable() {
            InstanceTracker.Add(this);
        }

        private void OnDisable() {
            InstanceTracker.Remove(this);
        }
    }
}
