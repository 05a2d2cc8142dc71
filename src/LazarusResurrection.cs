/*
 * Turns a run-ending wipe into a mass respawn and charges a clock penalty for it. A Stage.Update
 * IL patch inserts tryRespawnPlayers just before the call to Run.BeginGameOver. That method picks
 * a respawn point near the most recently dead player and revives every connected player around it.
 * Each revival grants one permanent Lazarus Wings item and raises deathCount, and the run timer
 * display adds 300 seconds per count. At each stage start, deathCount is rebuilt from the players'
 * item stacks. The hooks are active only while a component instance is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using Random = UnityEngine.Random;
using RoRGauntlet.Utilities.Extensions;
using UnityEngine.UI;
using RoR2.UI;

namespace RoRGauntlet {
    public sealed class LazarusResurrection : MonoBehaviour {

        public delegate void RespawnedDelegate(CharacterMaster respawnedMaster);
        public static event RespawnedDelegate OnPlayerRespawned;

        private static ItemIndex itemIndex => LazarusWings.lazarusWingsItemDef.itemIndex;

        /// <summary>
        /// Derived from the item stacks at each stage start, so it carries over between stages
        /// through inventories rather than through this field.
        /// </summary>
        public static int deathCount;

        private void OnEnable() {
            IL.RoR2.Stage.Update += Stage_Update;
            On.RoR2.UI.RunTimerUIController.Update += RunTimerUIController_Update;
            Stage.onStageStartGlobal += onStageStartGlobal;
        }

        private void OnDisable() {
            IL.RoR2.Stage.Update -= Stage_Update;
            On.RoR2.UI.RunTimerUIController.Update -= RunTimerUIController_Update;
            Stage.onStageStartGlobal -= onStageStartGlobal;
        }
        
        static void Stage_Update(ILContext il) {
            ILCursor c = new(il);
            if(!c.TryGotoNext(MoveType.Before,
                x => x.MatchCallOrCallvirt<Run>("BeginGameOver")
            )) {
                Log.Error("Failed to find patch location");
                return;
            }
            // The delegate's bool result feeds the skip emitted next, which uses a Brtrue branch
            // around the BeginGameOver call.
            c.EmitDelegate(tryRespawnPlayers);
            c.EmitSkipMethodCall(OpCodes.Brtrue);
        }

        private static bool tryRespawnPlayers() {
            // Only connected players that have a master are revived.
            List<CharacterMaster> masters = new(PlayerCharacterMasterController.instances.Count);
            foreach(PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances) {
                if(pcmc && pcmc.isConnected) {
                    CharacterMaster master = pcmc.master;
                    if(master) masters.Add(master);
                }
            }

            CharacterMaster lastDeadMaster = null;
            Run.FixedTimeStamp lastMasterDeathTimeStamp = Run.FixedTimeStamp.negativeInfinity;
            foreach(var master in masters) {
                Run.FixedTimeStamp masterTimeStamp = Run.FixedTimeStamp.negativeInfinity;
                if(master.TryGetComponent<MasterDeathInfoProvider>(out var masterDeathInfo)) {
                    masterTimeStamp = masterDeathInfo.LastDeathTime;
                }
                // Picks the master with the latest finite death time. The first master is always
                // taken as a starting point. For example, with A dying at 10 and B at 20, A is
                // taken first and then replaced by B.
                if(!lastDeadMaster || (!masterTimeStamp.isInfinity && masterTimeStamp > lastMasterDeathTimeStamp)) {
                    lastDeadMaster = master;
                    lastMasterDeathTimeStamp = masterTimeStamp;
                }
            }

            Vector3? respawnPosition = null;
            if (lastDeadMaster) {
                respawnPosition = lastDeadMaster.deathFootPosition;
                // For a death in an unsafe area, the point moves to a safe teleport destination
                // computed for the body prefab, if one is found.
                if (lastDeadMaster.killedByUnsafeArea) {
                    CharacterBody characterBody = lastDeadMaster.bodyPrefab.GetComponent<CharacterBody>();
                    var validPosition = TeleportHelper.FindSafeTeleportDestination(respawnPosition.Value, characterBody, RoR2Application.rng);
                    if (validPosition != null) {
                        respawnPosition = validPosition;
                    }
                }
            }

            // Tracks claimed nodes so that no two revived players are given the same node.
            HashSet<NodeReference> usedSpawnNodes = new(masters.Count);
            foreach (CharacterMaster master in masters) {
                CharacterBody characterBody = null;
                if (master.bodyPrefab) {
                    characterBody = master.bodyPrefab.GetComponent<CharacterBody>();
                }
                MapNodeGroup.GraphType spawnGraphType = MapNodeGroup.GraphType.Ground;
                if (characterBody) {
                    // Bodies with a CharacterMotor use the ground graph, others use the air graph.
                    // If the scene lacks that graph, ground and then air nodes are tried.
                    spawnGraphType = characterBody.GetComponent<CharacterMotor>() ? MapNodeGroup.GraphType.Ground : MapNodeGroup.GraphType.Air;
                }
                NodeGraph spawnNodeGraph = null;
                if (SceneInfo.instance) {
                    spawnNodeGraph = SceneInfo.instance.GetNodeGraph(spawnGraphType);
                    if (!spawnNodeGraph) {
                        spawnNodeGraph = SceneInfo.instance.groundNodes;
                    }
                    if (!spawnNodeGraph) {
                        spawnNodeGraph = SceneInfo.instance.airNodes;
                    }
                }
                HullClassification hullClassification = HullClassification.Human;
                if (characterBody) {
                    hullClassification = characterBody.hullClassification;
                }
                NodeGraphSpider nodeGraphSpider = null;
                if (spawnNodeGraph) {
                    // The mask holds the single bit for this body's hull class, so only nodes
                    // passable for that hull are walked.
                    nodeGraphSpider = new NodeGraphSpider(spawnNodeGraph, (HullMask)(1 << (int)hullClassification));
                }
                NodeGraph.NodeIndex nodeIndex = NodeGraph.NodeIndex.invalid;
                Vector3 position = master.deathFootPosition;
                if (nodeGraphSpider != null) {
                    // The search starts from the shared respawn point when one exists, and
                    // otherwise from this master's own death spot.
                    NodeGraph.NodeIndex startNode = spawnNodeGraph.FindClosestNodeWithFlagConditions((respawnPosition ?? position), hullClassification, NodeFlags.None, NodeFlags.NoCharacterSpawn, false);
                    if (startNode != NodeGraph.NodeIndex.invalid) {
                        nodeGraphSpider.AddNodeForNextStep(startNode);
                        NodeGraph.NodeIndex encounterNodeIndex = findNextRespawnNode(nodeGraphSpider, (nodeIndex) => {
                            if (!spawnNodeGraph.GetNodeFlags(nodeIndex, out var nodeFlags)) {
                                return false;
                            }
                            if (((nodeFlags & NodeFlags.None) != NodeFlags.None || (nodeFlags & NodeFlags.NoCharacterSpawn) != NodeFlags.None)) {
                                return false;
                            }
                            if (usedSpawnNodes.Contains(new NodeReference(spawnNodeGraph, nodeIndex))) {
                                return false;
                            }
                            return true;
                        });
                        if (spawnNodeGraph.GetNodePosition(encounterNodeIndex, out Vector3 encounterNodePosition)) {
                            nodeIndex = encounterNodeIndex;
                            // The most recently dead master stays at its own death spot unless it
                            // died in an unsafe area. Everyone else is moved to the nearest free
                            // node walking outward from that spot.
                            if (master.killedByUnsafeArea || master != lastDeadMaster) {
                                position = encounterNodePosition;
                            }
                        }
                    }
                }
                // The node is reserved even when the master keeps its death position, so no other
                // player is placed on it.
                if (nodeIndex != NodeGraph.NodeIndex.invalid) {
                    usedSpawnNodes.Add(new NodeReference(spawnNodeGraph, nodeIndex));
                }

                master.preventGameOver = true;
                master.preventRespawnUntilNextStageServer = false;
                reviveRoutine(master, position);
            }
            // Always true, even if no master was revived.
            return true;
        }

        private static NodeGraph.NodeIndex findNextRespawnNode(NodeGraphSpider nodeGraphSpider, Predicate<NodeGraph.NodeIndex> nodePredicate = null) {
            // Expands the spider one ring at a time and returns the first collected node the
            // predicate accepts. Each ring is cleared after checking, and the result is invalid
            // once the graph is exhausted.
            while (nodeGraphSpider.PerformStep()) {
                foreach (NodeGraphSpider.StepInfo currentNode in nodeGraphSpider.collectedSteps) {
                    if (nodePredicate == null || nodePredicate(currentNode.node)) {
                        return currentNode.node;
                    }
                }
                nodeGraphSpider.collectedSteps.Clear();
            }
            return NodeGraph.NodeIndex.invalid;
        }

        private static void reviveRoutine(CharacterMaster master, Vector3 respawnPosition) {
            master.inventory.GiveItemPermanent(itemIndex, 1);
            CharacterMasterNotificationQueue.PushItemNotification(master, itemIndex);
            deathCount++;
            // The body faces a random yaw between 0 and 360 degrees.
            master.Respawn(respawnPosition, Quaternion.Euler(0, Random.Range(0f, 360f), 0), true);
            // Grants five seconds of the Immune buff after respawning.
            master.GetBody().AddTimedBuff(RoR2Content.Buffs.Immune, 5);

            if (master.inventory) {
                master.inventory.SetEquipmentDisabled(false);
            }

            GameObject effectPrefab = Assets.lazarusResurrectionEffect;
            if (!effectPrefab) {
                // Backup, but this isn't loaded on clients.
                effectPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/HippoRezEffect");
            }
            if (master.bodyInstanceObject) {
                EntityStateMachine[] stateMachines = master.bodyInstanceObject.GetComponents<EntityStateMachine>();
                foreach (var stateMachine in stateMachines) {
                    // Each state machine on the new body starts in its main state rather than its
                    // usual initial state.
                    stateMachine.initialStateType = stateMachine.mainStateType;
                }
                if (effectPrefab) {
                    EffectData effectData = new EffectData() {
                        origin = respawnPosition,
                        rotation = master.bodyInstanceObject.transform.rotation
                    };
                    // The true argument transmits the effect to clients.
                    EffectManager.SpawnEffect(effectPrefab, effectData, true);
                }
                Util.PlaySound("Play_item_proc_deathMark", master.bodyInstanceObject.gameObject);
            }

            OnPlayerRespawned?.Invoke(master);
        }

        public static float GetTotalPenalty() {
            // Gives a penalty of 300 seconds per counted death. For example, three deaths add 900
            // seconds.
            return (LazarusResurrection.deathCount * 300);
        }

        static void RunTimerUIController_Update(On.RoR2.UI.RunTimerUIController.orig_Update orig, RunTimerUIController self) {
            orig(self);
            // Changes only the displayed stopwatch after the original update has run, and leaves
            // the run's own clock unchanged.
            self.runStopwatchTimerTextController.seconds += GetTotalPenalty();
        }

        private static void onStageStartGlobal(Stage stage) {
            // Give a longer time to check for game over. Otherwise, there's a chance the game doesn't respawn with multiple player deaths and Lazarus Resurrection is being used.
            stage.gameOverCheckTimerDuration = 1.5f;
            // Recounted from inventories: players holding one and two wings give a deathCount of
            // 3.
            deathCount = 0;
            foreach(PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances) {
                if(pcmc && pcmc.isConnected && pcmc.master && pcmc.master.inventory) {
                    deathCount += pcmc.master.inventory.GetItemCountPermanent(itemIndex);
                }
            }
        }
    }
}
