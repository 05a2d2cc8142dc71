// Stand-in for the game's characters: masters, bodies, inventories, players, damage and deaths,
// effects, item displays, and the navigation graphs bodies spawn on.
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

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => bodyInstanceObject;

        public bool IsDeadAndOutOfLivesServer() => !bodyInstanceObject && !preventGameOver;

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

        private void Start()
        {
            if (master) master.OnBodyStart(this);
        }
        public Inventory inventory => master ? master.inventory : null;

        public void AddBuff(BuffDef buffDef) => _buffs[buffDef.buffIndex] = GetBuffCount(buffDef) + 1;
        public void RemoveBuff(BuffDef buffDef) => _buffs[buffDef.buffIndex] = Math.Max(0, GetBuffCount(buffDef) - 1);
        public int GetBuffCount(BuffDef buffDef) => _buffs.TryGetValue(buffDef.buffIndex, out int n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddTimedBuff(BuffDef buffDef, float duration) => throw new NotImplementedException();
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

    public class EntityStateMachine : MonoBehaviour
    {
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        public string customName;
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
            if (effectPrefab) UnityEngine.Object.Instantiate(effectPrefab, effectData.origin, effectData.rotation);
        }
    }

    public static partial class Util
    {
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
        public static Vector3? FindSafeTeleportDestination(Vector3 characterFootPosition, CharacterBody characterBodyOrPrefabComponent, Xoroshiro128Plus rng) => throw new NotImplementedException();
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

    public enum ItemDisplayRuleType
    {
        ParentedPrefab,
    }

    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public AssetReferenceGameObject followerPrefabAddress;
        public string childName;
        public Vector3 localPos, localAngles, localScale;
    }

    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
    }

    public class CharacterModel : MonoBehaviour
    {
        public void InstantiateDisplayRuleGroup(DisplayRuleGroup displayRuleGroup, ItemIndex itemIndex, EquipmentIndex equipmentIndex) => throw new NotImplementedException();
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

    public class NodeGraph : ScriptableObject
    {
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

        public NodeIndex FindClosestNodeWithFlagConditions(Vector3 position, HullClassification hullClassification, NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead) => throw new NotImplementedException();
        public bool GetNodeFlags(NodeIndex nodeIndex, out NodeFlags flags) => throw new NotImplementedException();
        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position) => throw new NotImplementedException();
    }

    public class NodeGraphSpider
    {
        public struct StepInfo
        {
            public NodeGraph.NodeIndex node;
        }

        public readonly List<StepInfo> collectedSteps = new List<StepInfo>();

        public NodeGraphSpider(NodeGraph nodeGraph, HullMask hullMask) => throw new NotImplementedException();

        public void AddNodeForNextStep(NodeGraph.NodeIndex nodeIndex) => throw new NotImplementedException();
        public bool PerformStep() => throw new NotImplementedException();
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }
}
