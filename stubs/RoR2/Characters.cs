// Stand-in for the game's characters: masters, bodies, inventories, players, damage and deaths,
// effects, item displays, the navigation graphs bodies spawn on, and the body states.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public Inventory inventory;
        public float luck;
        public bool preventGameOver = true, killedByUnsafeArea;
        public bool preventRespawnUntilNextStageServer;
        public Vector3 deathFootPosition;
        public GameObject bodyInstanceObject;
        public PlayerCharacterMasterController playerCharacterMasterController;
        public event Action<CharacterBody> onBodyStart;

        private void Awake() => inventory = GetComponent<Inventory>();

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public bool IsDeadAndOutOfLivesServer() => !bodyInstanceObject && !preventGameOver;

        /// <summary>Stand-in only: the body dies where it stands, as the game's death handling ends
        /// it (the caller is what killed it). A held ExtraLife is spent and brings the master back
        /// there 2 s later; without one the master is out of lives.</summary>
        public void OnBodyDeath(CharacterBody body, bool killedByUnsafeArea = false)
        {
            deathFootPosition = body.transform.position;
            this.killedByUnsafeArea = killedByUnsafeArea;
            Destroy(body.gameObject);
            bodyInstanceObject = null;
            bool extraLife = inventory.GetItemCountPermanent(RoR2Content.Items.ExtraLife) > 0;
            preventGameOver = extraLife;
            if (extraLife)
            {
                // Unlike the game, which gives an ExtraLifeConsumed item in place of the spent
                // ExtraLife, this stub only removes the ExtraLife, so nothing in the inventory
                // records that it was used.
                inventory.RemoveItemPermanent(RoR2Content.Items.ExtraLife.itemIndex);
                StartCoroutine(RespawnAfter(2f, deathFootPosition));
            }
            GlobalEventManager.RaiseDeath(new DamageReport { victimBody = body, victimMaster = this, damageInfo = new DamageInfo { position = deathFootPosition } });
        }

        private System.Collections.IEnumerator RespawnAfter(float seconds, Vector3 footPosition)
        {
            yield return new WaitForSeconds(seconds);
            Respawn(footPosition, Quaternion.identity);
        }

        /// <summary>A new body of the master's body prefab at the given place.</summary>
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (bodyInstanceObject) Destroy(bodyInstanceObject);
            bodyInstanceObject = Instantiate(bodyPrefab, footPosition, rotation);
            CharacterBody body = bodyInstanceObject.GetComponent<CharacterBody>();
            body.master = this;
            body.isPlayerControlled = playerCharacterMasterController;
            preventGameOver = true;
            return body;
        }

        /// <summary>Each void clover turns one white or green item into one of the next tier, at random.</summary>
        public void TryCloverVoidUpgrades()
        {
            int upgrades = inventory.GetItemCountEffective(RoR2Content.Items.CloverVoid);
            for (int i = 0; i < upgrades; i++)
            {
                List<ItemIndex> transformable = new List<ItemIndex>(inventory.itemAcquisitionOrder);
                transformable.RemoveAll(item => ItemCatalog.GetItemDef(item).tier != ItemTier.Tier1 && ItemCatalog.GetItemDef(item).tier != ItemTier.Tier2);
                if (transformable.Count == 0) return;
                ItemIndex taken = transformable[RoR2Application.rng.RangeInt(0, transformable.Count)];
                ItemTier tier = ItemCatalog.GetItemDef(taken).tier;
                List<PickupIndex> candidates = tier == ItemTier.Tier1 ? new List<PickupIndex>(Run.instance.availableTier2DropList)
                    : tier == ItemTier.Tier2 ? new List<PickupIndex>(Run.instance.availableTier3DropList) : null;
                ItemDef result = null;
                if (candidates != null)
                {
                    candidates.Sort((a, b) => a.value.CompareTo(b.value));
                    result = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(candidates[RoR2Application.rng.RangeInt(0, candidates.Count)]).itemIndex);
                }
                if (result)
                {
                    inventory.RemoveItemPermanent(taken);
                    inventory.GiveItemPermanent(result);
                }
            }
        }

        /// <summary>The void clover acts as each stage begins.</summary>
        [SystemInitializer]
        private static void InitCloverVoidUpgrades() => Stage.onServerStageBegin += stage =>
        {
            foreach (CharacterMaster master in FindObjectsOfType<CharacterMaster>())
                if (master.inventory && master.inventory.GetItemCountEffective(RoR2Content.Items.CloverVoid) > 0) master.TryCloverVoidUpgrades();
        };

        internal void OnBodyStart(CharacterBody body) => onBodyStart?.Invoke(body);
    }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags
        {
            None = 0,
            IgnoreFallDamage = 1,
            ImmuneToExecutes = 2,
        }

        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public bool isChampion, isElite, isPlayerControlled, wasLucky;
        public CharacterMaster master;
        private readonly Dictionary<BuffIndex, int> _buffs = new Dictionary<BuffIndex, int>();
        private readonly List<(BuffDef buff, float end)> _timedBuffs = new List<(BuffDef, float)>();

        private void Start()
        {
            if (master) master.OnBodyStart(this);
        }
        public Inventory inventory => master ? master.inventory : null;

        public void AddBuff(BuffDef buffDef) => _buffs[buffDef.buffIndex] = GetBuffCount(buffDef) + 1;
        public void RemoveBuff(BuffDef buffDef) => _buffs[buffDef.buffIndex] = Math.Max(0, GetBuffCount(buffDef) - 1);
        public int GetBuffCount(BuffDef buffDef) => _buffs.TryGetValue(buffDef.buffIndex, out int n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;

        /// <summary>The buff is held until its time is up.</summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            AddBuff(buffDef);
            _timedBuffs.Add((buffDef, Time.fixedTime + duration));
        }

        private void FixedUpdate()
        {
            foreach (var timed in _timedBuffs.Where(t => t.end <= Time.fixedTime).ToArray())
            {
                _timedBuffs.Remove(timed);
                RemoveBuff(timed.buff);
            }
        }
    }

    public class CharacterMotor : MonoBehaviour
    {
        public KinematicCharacterMotor Motor;
    }

    public class Inventory : NetworkBehaviour
    {
        public static event Action<Inventory> onInventoryChangedGlobal;
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        private readonly Dictionary<ItemIndex, int> _permanent = new Dictionary<ItemIndex, int>(), _temporary = new Dictionary<ItemIndex, int>();
        public EquipmentIndex currentEquipmentIndex = EquipmentIndex.None;
        public bool equipmentDisabled;

        public int GetItemCountPermanent(ItemIndex itemIndex) => _permanent.TryGetValue(itemIndex, out int n) ? n : 0;
        public int GetItemCountPermanent(ItemDef itemDef) => itemDef ? GetItemCountPermanent(itemDef.itemIndex) : 0;
        public int GetItemCountTemp(ItemIndex itemIndex) => _temporary.TryGetValue(itemIndex, out int n) ? n : 0;
        public int GetItemCountEffective(ItemIndex itemIndex) => GetItemCountPermanent(itemIndex) + GetItemCountTemp(itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;

        private void Set(Dictionary<ItemIndex, int> counts, ItemIndex itemIndex, int count)
        {
            counts[itemIndex] = Math.Max(0, count);
            bool held = GetItemCountEffective(itemIndex) > 0;
            if (held && !itemAcquisitionOrder.Contains(itemIndex)) itemAcquisitionOrder.Add(itemIndex);
            if (!held) itemAcquisitionOrder.Remove(itemIndex);
            onInventoryChangedGlobal?.Invoke(this);
        }

        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Set(_permanent, itemIndex, GetItemCountPermanent(itemIndex) + count);
        public void GiveItemPermanent(ItemDef itemDef, int count = 1) => GiveItemPermanent(itemDef.itemIndex, count);
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Set(_permanent, itemIndex, GetItemCountPermanent(itemIndex) - count);
        public void GiveItemTemp(ItemIndex itemIndex, int count = 1) => Set(_temporary, itemIndex, GetItemCountTemp(itemIndex) + count);
        public void ResetItemPermanent(ItemIndex itemIndex) => Set(_permanent, itemIndex, 0);
        public void ResetItemTemp(ItemIndex itemIndex) => Set(_temporary, itemIndex, 0);

        public void SetEquipmentDisabled(bool disabled) => equipmentDisabled = disabled;

        public void SetEquipmentIndex(EquipmentIndex equipmentIndex, bool isRemovingEquipment = false)
        {
            currentEquipmentIndex = equipmentIndex;
            onInventoryChangedGlobal?.Invoke(this);
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> _instances = new List<PlayerCharacterMasterController>();
        public static IReadOnlyList<PlayerCharacterMasterController> instances => _instances;

        public bool isConnected = true;
        public CharacterMaster master => GetComponent<CharacterMaster>();

        private void Awake() => master.playerCharacterMasterController = this;

        private void OnEnable() => _instances.Add(this);
        private void OnDisable() => _instances.Remove(this);
    }

    public static class CharacterMasterNotificationQueue
    {
        public static void PushItemNotification(CharacterMaster characterMaster, ItemIndex itemIndex)
        {
        }
    }

    public enum ProcType
    {
        Behemoth,
        BonusGoldOnDeath,
    }

    public struct ProcChainMask
    {
        private uint _mask;

        public void AddProc(ProcType procType) => _mask |= 1u << (int)procType;
        public bool HasProc(ProcType procType) => (_mask & (1u << (int)procType)) != 0;
    }

    public class DamageInfo
    {
        public float damage;
        public Vector3 position;
        public GameObject attacker;
        public ProcChainMask procChainMask;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
    }

    /// <summary>Runs one entity state at a time; it starts in its initial state (a body's spawn
    /// state) when its object starts.</summary>
    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        public string customName;
        public EntityStates.EntityState state;

        private void Start()
        {
            if (initialStateType.stateType == null) return;
            state = (EntityStates.EntityState)Activator.CreateInstance(initialStateType.stateType);
            state.gameObject = gameObject;
            state.OnEnter();
        }
    }

    public class EffectComponent : MonoBehaviour
    {
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation;
    }

    public static class EffectManager
    {
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit)
        {
            // Only a prefab with an EffectComponent can be spawned as an effect.
            if (!effectPrefab || !effectPrefab.GetComponent<EffectComponent>()) Debug.LogError($"Unable to spawn effect {(effectPrefab ? effectPrefab.name : "null")}: it is not an effect.");
            else UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
        }
    }

    public static partial class Util
    {
        /// <summary>
        /// This stub always returns 0 and plays nothing, unlike the game, which posts the named
        /// sound event on the object and returns the id of the playing sound.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject) => 0;

        public static string GetGameObjectHierarchyName(GameObject gameObject) =>
            gameObject.transform.parent ? GetGameObjectHierarchyName(gameObject.transform.parent.gameObject) + "/" + gameObject.name : gameObject.name;

        /// <summary>Succeeds with the percent chance, raised by the master's luck.</summary>
        public static bool CheckRoll(float percent, CharacterMaster master)
        {
            if (percent <= 0) return false;
            float luck = master ? Mathf.Ceil(master.luck) : 0;
            float chance = percent / 100f;
            if (luck > 0) chance = 1f - Mathf.Pow(1f - chance, 1f + luck);
            else if (luck < 0) chance = Mathf.Pow(chance, 1f - luck);
            return UnityEngine.Random.Range(0f, 100f) < chance * 100f;
        }
    }

    public enum HullClassification
    {
        Human,
        Golem,
        BeetleQueen,
        Count,
    }

    [Flags]
    public enum HullMask
    {
        None = 0,
        Human = 1,
        Golem = 2,
        BeetleQueen = 4,
    }

    public static class TeleportHelper
    {
        /// <summary>The closest ground node of the stage that a body of this hull may spawn on.</summary>
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng)
        {
            NodeGraph graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            if (!graph) return null;
            NodeGraph.NodeIndex node = graph.FindClosestNodeWithFlagConditions(characterFootPosition, characterBodyOrPrefabComponent.hullClassification, NodeFlags.None, NodeFlags.NoCharacterSpawn, false);
            return graph.GetNodePosition(node, out Vector3 position) ? position : (Vector3?)null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        public static class CommonAssets
        {
            public static PickupDropTable dtSonorousEchoPath;
        }

        public void OnCharacterDeath(DamageReport damageReport)
        {
            // Ghor's Tome: each one the killer holds gives a 4% chance of a pack of money.
            CharacterMaster attackerMaster = damageReport.attackerMaster;
            int tomes = attackerMaster && attackerMaster.inventory ? attackerMaster.inventory.GetItemCountEffective(RoR2Content.Items.BonusGoldPackOnKill) : 0;
            if (tomes > 0 && Util.CheckRoll(4f * tomes, attackerMaster))
                Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/BonusMoneyPack"), damageReport.damageInfo.position, Quaternion.identity);

            CharacterBody victimBody = damageReport.victimBody;
            Inventory inventory = damageReport.attackerBody ? damageReport.attackerBody.inventory : null;
            if (victimBody && inventory)
            {
                // Sonorous whispers: an elite or champion kill may drop an item.
                int dropChanceOnKillCount = inventory.GetItemCountEffective(DLC2Content.Items.ItemDropChanceOnKill);
                if (dropChanceOnKillCount > 0 && (victimBody.isElite || victimBody.isChampion))
                {
                    if (Util.CheckRoll(victimBody.isChampion ? 100f : 4f + dropChanceOnKillCount, damageReport.attackerMaster))
                        PickupDropletController.CreatePickupDroplet(CommonAssets.dtSonorousEchoPath.GeneratePickup(Run.instance.treasureRng),
                            victimBody.transform.position + Vector3.up * 1.5f, Vector3.up * 20f + UnityEngine.Random.onUnitSphere * 2f);
                }
            }
        }

        internal static void RaiseDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public class DeathRewards : MonoBehaviour
    {
        public PickupDropTable bossDropTable;
    }

    public class ItemDisplay : MonoBehaviour
    {
    }

    public struct ItemDisplayRule
    {
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    /// <summary>A model's display rules, one group per item or equipment (its key asset).</summary>
    public class ItemDisplayRuleSet : ScriptableObject
    {
        private readonly Dictionary<UnityEngine.Object, DisplayRuleGroup> _groups = new Dictionary<UnityEngine.Object, DisplayRuleGroup>();

        public void SetDisplayRuleGroup(UnityEngine.Object keyAsset, DisplayRuleGroup displayRuleGroup) => _groups[keyAsset] = displayRuleGroup;
        public DisplayRuleGroup FindDisplayRuleGroup(UnityEngine.Object keyAsset) => keyAsset && _groups.TryGetValue(keyAsset, out var group) ? group : default;
    }

    /// <summary>A body's model: shows the items its body's inventory holds as its rule set says.</summary>
    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        private readonly Dictionary<ItemIndex, List<GameObject>> _itemDisplays = new Dictionary<ItemIndex, List<GameObject>>();

        private void OnEnable() => Inventory.onInventoryChangedGlobal += OnInventoryChanged;
        private void OnDisable() => Inventory.onInventoryChangedGlobal -= OnInventoryChanged;
        private void Start() => OnInventoryChanged(body ? body.inventory : null);

        private void OnInventoryChanged(Inventory inventory)
        {
            if (!inventory || !body || inventory != body.inventory || !itemDisplayRuleSet) return;
            foreach (ItemIndex item in _itemDisplays.Keys.Except(inventory.itemAcquisitionOrder).ToArray())
            {
                _itemDisplays[item].ForEach(Destroy);
                _itemDisplays.Remove(item);
            }
            foreach (ItemIndex item in inventory.itemAcquisitionOrder.Except(_itemDisplays.Keys).ToArray())
            {
                _itemDisplays[item] = new List<GameObject>();
                InstantiateDisplayRuleGroup(itemDisplayRuleSet.FindDisplayRuleGroup(ItemCatalog.GetItemDef(item)), item, EquipmentIndex.None);
            }
        }

        /// <summary>Each rule's follower, loaded from its address when that is set, otherwise its
        /// prefab, parented to the named child.</summary>
        public void InstantiateDisplayRuleGroup(DisplayRuleGroup displayRuleGroup, ItemIndex itemIndex, EquipmentIndex equipmentIndex)
        {
            if (displayRuleGroup.rules == null) return;
            foreach (ItemDisplayRule rule in displayRuleGroup.rules)
            {
                GameObject prefab;
                if (rule.followerPrefabAddress.RuntimeKeyIsValid())
                {
                    prefab = rule.followerPrefabAddress.LoadAssetAsync<GameObject>().WaitForCompletion();
                }
                else
                {
                    prefab = rule.followerPrefab;
                }
                Transform parent = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == rule.childName) ?? transform;
                GameObject display = Instantiate(prefab, parent);
                display.transform.localPosition = rule.localPos;
                display.transform.localRotation = Quaternion.Euler(rule.localAngles);
                display.transform.localScale = rule.localScale;
                // Only a follower with an ItemDisplay is kept as the item's display.
                if (!display.GetComponent<ItemDisplay>())
                {
                    Debug.LogError($"{prefab.name} has no ItemDisplay.");
                    Destroy(display);
                }
                else if (_itemDisplays.TryGetValue(itemIndex, out var displays))
                {
                    displays.Add(display);
                }
            }
        }
    }
}

namespace RoR2.Navigation
{
    [Flags]
    public enum NodeFlags : byte
    {
        None = 0,
        NoCeiling = 1,
        TeleporterOK = 2,
        NoCharacterSpawn = 4,
    }

    public class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType
        {
            Ground,
            Air,
            Rail,
        }
    }

    /// <summary>Places where characters can stand, and links between them that bodies of the
    /// link's hulls can travel.</summary>
    public class NodeGraph : ScriptableObject
    {
        public struct Node
        {
            public Vector3 position;
            public NodeFlags flags;
            public HullMask forbiddenHulls;
        }

        public struct Link
        {
            public NodeIndex nodeIndexA, nodeIndexB;
            public HullMask hullMask;
        }

        public Node[] nodes = Array.Empty<Node>();
        public Link[] links = Array.Empty<Link>();

        public struct NodeIndex : IEquatable<NodeIndex>
        {
            public int nodeIndex;

            public NodeIndex(int nodeIndex) => this.nodeIndex = nodeIndex;

            public static readonly NodeIndex invalid = new NodeIndex(-1);
            public bool Equals(NodeIndex other) => nodeIndex == other.nodeIndex;
            public override bool Equals(object obj) => obj is NodeIndex other && Equals(other);
            public override int GetHashCode() => nodeIndex;
            public static bool operator ==(NodeIndex a, NodeIndex b) => a.nodeIndex == b.nodeIndex;
            public static bool operator !=(NodeIndex a, NodeIndex b) => a.nodeIndex != b.nodeIndex;
        }

        /// <summary>Stand-in only: a square grid of size × size nodes, spacing apart around the
        /// centre, each linked to its neighbours for human- and golem-sized hulls.</summary>
        public static NodeGraph Grid(string name, Vector3 centre, int size, float spacing)
        {
            var graph = CreateInstance<NodeGraph>();
            graph.name = name;
            graph.nodes = new Node[size * size];
            var links = new List<Link>();
            for (int i = 0; i < graph.nodes.Length; i++)
            {
                int x = i % size, z = i / size;
                graph.nodes[i].flags = NodeFlags.NoCeiling;
                graph.nodes[i].position = centre + new Vector3(x - (size - 1) / 2f, 0, z - (size - 1) / 2f) * spacing;
                foreach (int j in new[] { x > 0 ? i - 1 : -1, x < size - 1 ? i + 1 : -1, z > 0 ? i - size : -1, z < size - 1 ? i + size : -1 })
                    if (j >= 0) links.Add(new Link { nodeIndexA = new NodeIndex(i), nodeIndexB = new NodeIndex(j), hullMask = HullMask.Human | HullMask.Golem });
            }
            graph.links = links.ToArray();
            return graph;
        }

        private bool IsValid(NodeIndex nodeIndex) => nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Length;

        /// <summary>The closest node that has the required flags, none of the forbidden ones (open
        /// sky when overhead cover must be avoided) and admits the hull.</summary>
        public NodeIndex FindClosestNodeWithFlagConditions(Vector3 position, HullClassification hullClassification, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead)
        {
            if (preventOverhead) requiredFlags |= NodeFlags.NoCeiling;
            NodeIndex best = NodeIndex.invalid;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                float distance = (node.position - position).sqrMagnitude;
                if ((node.flags & requiredFlags) == requiredFlags && (node.flags & forbiddenFlags) == 0 && (node.forbiddenHulls & (HullMask)(1 << (int)hullClassification)) == 0 && distance < bestDistance)
                {
                    best = new NodeIndex(i);
                    bestDistance = distance;
                }
            }
            return best;
        }

        public bool GetNodeFlags(NodeIndex nodeIndex, out NodeFlags flags)
        {
            flags = IsValid(nodeIndex) ? nodes[nodeIndex.nodeIndex].flags : NodeFlags.None;
            return IsValid(nodeIndex);
        }

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            position = IsValid(nodeIndex) ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return IsValid(nodeIndex);
        }
    }

    public class NodeGraphSpider
    {
        public struct StepInfo
        {
            public NodeGraph.NodeIndex node;
        }

        public readonly List<StepInfo> collectedSteps = new List<StepInfo>();
        private readonly NodeGraph _graph;
        private readonly HullMask _hullMask;
        private List<NodeGraph.NodeIndex> _nextStep = new List<NodeGraph.NodeIndex>();
        private readonly HashSet<NodeGraph.NodeIndex> _visited = new HashSet<NodeGraph.NodeIndex>();

        public NodeGraphSpider(NodeGraph nodeGraph, HullMask hullMask)
        {
            _graph = nodeGraph;
            _hullMask = hullMask;
        }

        public void AddNodeForNextStep(NodeGraph.NodeIndex nodeIndex)
        {
            if (nodeIndex != NodeGraph.NodeIndex.invalid && _visited.Add(nodeIndex)) _nextStep.Add(nodeIndex);
        }

        /// <summary>One breadth-first step: collects the nodes waiting for it and queues their
        /// unvisited neighbours over links the hulls may use; false once nothing is left.</summary>
        public bool PerformStep()
        {
            List<NodeGraph.NodeIndex> step = _nextStep;
            _nextStep = new List<NodeGraph.NodeIndex>();
            foreach (NodeGraph.NodeIndex node in step)
            {
                collectedSteps.Add(new StepInfo { node = node });
                foreach (NodeGraph.Link link in _graph.links)
                    if (link.nodeIndexA == node && (link.hullMask & _hullMask) != 0) AddNodeForNextStep(link.nodeIndexB);
            }
            return step.Count > 0;
        }
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        /// <summary>
        /// The bypassInterpolation argument is ignored in this stub, which moves the transform at
        /// once; the game's motor sets its transient position and uses that flag to skip
        /// interpolation.
        /// </summary>
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}

namespace EntityStates
{
    /// <summary>A body's states: it appears, then is driven by its player or AI.</summary>
    public class SpawnTeleporterState : EntityState
    {
    }

    public class GenericCharacterMain : EntityState
    {
    }
}
