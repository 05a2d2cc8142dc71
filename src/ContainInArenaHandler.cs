/*
 * Loads a character body prefab by its addressable key and attaches a component to it that pulls
 * the body back up whenever it falls below a fixed height in the "moon2" scene. Start begins the
 * asynchronous load, and its completion adds the component to the loaded prefab. OnDisable
 * destroys that component and OnEnable adds it again once the load has succeeded. OnDestroy
 * releases the load handle.
 */
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;

namespace RoRGauntlet;

public sealed class ContainInArenaHandler : MonoBehaviour
{
    /// <summary>
    /// Addressable key of the prefab that receives the arena component.
    /// </summary>
    public string key = "RoR2/Base/Brother/BrotherBody.prefab";
    /// <summary>
    /// The component added to the prefab, kept so OnDisable can remove it again.
    /// </summary>
    private ContainInArena _containInArena;
    private AsyncOperationHandle<GameObject> _handle;

    private void Start()
    {
        _handle = Addressables.LoadAssetAsync<GameObject>(key);
        _handle.Completed += OnLoadBody;
    }

    private void OnDisable()
    {
        // Removing the component from the prefab means bodies spawned while this handler is
        // disabled don't get it.
        Destroy(_containInArena);
    }

    private void OnDestroy()
    {
        Addressables.Release(_handle);
    }

    private void OnEnable()
    {
        // re-enable after disable
        if (_handle.IsValid() && _handle.Status == AsyncOperationStatus.Succeeded)
        {
            // Start runs only once, so re-enabling must re-add the component itself; on the first
            // enable the handle is not yet valid and this is skipped.
            OnLoadBody(_handle);
        }
    }

    private void OnLoadBody(AsyncOperationHandle<GameObject> handle)
    {
        if (!handle.Result.TryGetComponent<CharacterBody>(out var characterBody))
        {
            Log.Warning("No Character body");
            return;
        }

        if (!isActiveAndEnabled)
        {
            // corner case: component disabled this frame before async load finished
            Log.Warning("ContainInArenaHandler not enabled!");
            return;
        }

        // Added to the loaded prefab asset itself, so bodies instantiated from it afterwards carry
        // a copy.
        _containInArena = characterBody.gameObject.AddComponent<ContainInArena>();
    }

    private sealed class ContainInArena : MonoBehaviour
    {
        /// <summary>
        /// Any Y below this counts as having left the arena.
        /// </summary>
        private const float MinHeight = 485f;

        private Vector3 _startPosition;
        private CharacterMotor _characterMotor;

        private void Awake()
        {
            _characterMotor = gameObject.GetComponent<CharacterMotor>();
            if (!_characterMotor)
            {
                Log.Warning("No character motor so character won't TP back to arena");
                enabled = false;
                return;
            }

            var activeScene = SceneManager.GetActiveScene().name;
            _startPosition = gameObject.transform.position;
            // FixedUpdate runs only for bodies that start above 450 in moon2; a body starting at y
            // 500 there stays enabled and falls back to 507 when it drops below 485.
            enabled = _startPosition.y > 450 && activeScene == "moon2";
        }

        public void TeleportBack()
        {
            var position = gameObject.transform.position;
            // X and Z are kept; only the height is reset, to 7 above the spawn height.
            _characterMotor.Motor.SetPosition(new Vector3(position.x, _startPosition.y + 7f, position.z));
        }

        private void FixedUpdate()
        {
            if (gameObject.transform.position.y < MinHeight)
            {
                TeleportBack();
            }
        }
    }
}
