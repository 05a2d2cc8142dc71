/*
 * Sets or clears the fall-damage flag on the loaded prefab's CharacterBody, so the change applies
 * to the shared prefab rather than to one spawned body.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoRGauntlet {
    /// <summary>
    /// Prevents fall damage on the Brother body while this component is enabled
    /// </summary>
    public sealed class IgnoreFallDamage : MonoBehaviour {
        /// <summary>
        /// Static, so every instance of the component edits the same prefab body.
        /// </summary>
        static CharacterBody body;

        private void Awake() {
            var brotherBodyHandle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherBody.prefab");
            brotherBodyHandle.Completed += (_) => {
                body = brotherBodyHandle.Result.GetComponent<CharacterBody>();
                // The load may finish after OnEnable has already run while body was still null, so
                // the flag is applied here instead.
                if(isActiveAndEnabled) OnEnable();
            };
        }

        private void OnEnable() {
            if(body) body.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        private void OnDisable() {
            // Clears the flag even if another instance is still enabled.
            if(body) body.bodyFlags &= ~CharacterBody.BodyFlags.IgnoreFallDamage;
        }
    }
}
