/*
 * Records, for each character master, the fixed-time stamp at which it died with no lives left,
 * and replicates it to clients. A startup initializer adds this component to every master prefab
 * in the catalog. Each instance watches global death events for its own master, checks one frame
 * later on the server, and clears the stamp whenever the master starts a new body.
 */
using System.Collections;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using HG;
using System.Runtime.CompilerServices;

namespace RoRGauntlet
{
    public sealed class MasterDeathInfoProvider : NetworkBehaviour
    {
        CharacterMaster _master;

        /// <summary>
        /// Runs once MasterCatalog is ready; the check skips null catalog entries.
        /// </summary>
        [SystemInitializer(typeof(MasterCatalog))]
        static void Init()
        {
            foreach (CharacterMaster master in MasterCatalog.allMasters)
            {
                if (master)
                {
                    master.gameObject.EnsureComponent<MasterDeathInfoProvider>();
                }
            }
        }

        /// <summary>
        /// SyncVar copies the server's value to clients; negative infinity means no final death is
        /// recorded.
        /// </summary>
        [SyncVar]
        float _lastDeathTimeInternal = float.NegativeInfinity;

        public Run.FixedTimeStamp LastDeathTime
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => new Run.FixedTimeStamp(_lastDeathTimeInternal);

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            [Server]
            set => _lastDeathTimeInternal = value.t;
        }

        void Awake()
        {
            _master = GetComponent<CharacterMaster>();
        }

        void OnEnable()
        {
            GlobalEventManager.onCharacterDeathGlobal += onCharacterDeathGlobal;

            if (_master)
            {
                _master.onBodyStart += onBodyStart;
            }
        }

        void OnDisable()
        {
            GlobalEventManager.onCharacterDeathGlobal -= onCharacterDeathGlobal;

            if (_master)
            {
                _master.onBodyStart -= onBodyStart;
            }

            // Stopping coroutines drops any death check still waiting for its frame.
            StopAllCoroutines();
        }

        void onCharacterDeathGlobal(DamageReport damageReport)
        {
            if (damageReport.victimMaster == _master)
            {
                StartCoroutine(onDeath(damageReport));
            }
        }

        IEnumerator onDeath(DamageReport damageReport)
        {
            yield return null;
            // Checked a frame after the death event, and only on the server; a master that still
            // has lives left keeps its previous stamp.
            if (NetworkServer.active && _master.IsDeadAndOutOfLivesServer())
            {
                LastDeathTime = Run.FixedTimeStamp.now;
            }
        }

        void onBodyStart(CharacterBody body)
        {
            onRevive();
        }

        void onRevive()
        {
            if (NetworkServer.active)
            {
                // Any new body, e.g. after a revive, resets the stamp to negative infinity.
                LastDeathTime = Run.FixedTimeStamp.negativeInfinity;
            }
        }
    }
}
