// Stand-in for the game's content and catalogs: a small plain set of items, equipment, pickups,
// buffs, expansions, artifacts, survivors and difficulties, only what the plug-in names or looks up.
// Catalogs are built when the game loads, mods' additions (R2API) included.
using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using RoR2.ContentManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1,
    }

    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        VoidBoss,
        NoTier,
    }

    public enum ItemTag
    {
        Any,
        Damage,
        Healing,
        Utility,
        Scrap = 10,
        PriorityScrap = 11,
        WorldUnique = 12,
        Temporary = 31,
        NoTemporary = 32,
    }

    public class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex = ItemIndex.None;
        public ItemTier tier, deprecatedTier;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public bool canRemove = true;
        public string nameToken, pickupToken, descriptionToken, loreToken;
        public GameObject pickupModelPrefab;
        public Sprite pickupIconSprite;

        public bool ContainsTag(ItemTag tag) => tags.Contains(tag);
        public bool DoesNotContainTag(ItemTag tag) => !ContainsTag(tag);
    }

    public static class ItemCatalog
    {
        public static ItemDef[] allItemDefs = Array.Empty<ItemDef>();
        public static int itemCount => allItemDefs.Length;

        public static ItemDef GetItemDef(ItemIndex index) => allItemDefs.GetSafe((int)index);

        public static ItemIndex FindItemIndex(string name) => allItemDefs.FirstOrDefault(i => i.name == name)?.itemIndex ?? ItemIndex.None;

        [SystemInitializer]
        private static void Init()
        {
            allItemDefs = ContentManager.itemDefs.ToArray();
            for (int i = 0; i < allItemDefs.Length; i++) allItemDefs[i].itemIndex = (ItemIndex)i;
        }
    }

    public enum EquipmentIndex
    {
        None = -1,
    }

    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public bool isLunar;
    }

    public static class EquipmentCatalog
    {
        public static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();
        public static List<EquipmentIndex> enigmaEquipmentList = new List<EquipmentIndex>();

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index) => equipmentDefs.GetSafe((int)index);

        [SystemInitializer]
        private static void Init()
        {
            equipmentDefs = ContentManager.equipmentDefs.ToArray();
            for (int i = 0; i < equipmentDefs.Length; i++) equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            // This stub takes every non-lunar equipment for the enigma list, unlike the game,
            // which builds it from each equipment's enigma-compatible flag.
            enigmaEquipmentList = equipmentDefs.Where(e => !e.isLunar).Select(e => e.equipmentIndex).ToList();
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public int value;

        public PickupIndex(int value) => this.value = value;

        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => value >= 0 && value < PickupCatalog.pickupCount;

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;
        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? $"PickupIndex({value})";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
    }

    public static class PickupCatalog
    {
        private static PickupDef[] pickupDefs = Array.Empty<PickupDef>();

        public static int pickupCount => pickupDefs.Length;
        public static IEnumerable<PickupIndex> allPickupIndices => pickupDefs.Select(p => p.pickupIndex);

        public static PickupDef GetPickupDef(PickupIndex index) => pickupDefs.GetSafe(index.value);
        public static PickupIndex FindPickupIndex(ItemIndex index) => pickupDefs.FirstOrDefault(p => p.itemIndex == index && index != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(EquipmentIndex index) => pickupDefs.FirstOrDefault(p => p.equipmentIndex == index && index != EquipmentIndex.None)?.pickupIndex ?? PickupIndex.none;
        public static PickupIndex FindPickupIndex(string internalName) => pickupDefs.FirstOrDefault(p => p.internalName == internalName)?.pickupIndex ?? PickupIndex.none;

        [SystemInitializer(typeof(ItemCatalog), typeof(EquipmentCatalog))]
        private static void Init()
        {
            var defs = ItemCatalog.allItemDefs.Select(i => new PickupDef { internalName = "ItemIndex." + i.name, itemIndex = i.itemIndex, itemTier = i.tier })
                .Concat(EquipmentCatalog.equipmentDefs.Select(e => new PickupDef { internalName = "EquipmentIndex." + e.name, equipmentIndex = e.equipmentIndex })).ToArray();
            for (int i = 0; i < defs.Length; i++) defs[i].pickupIndex = new PickupIndex(i);
            pickupDefs = defs;
        }
    }

    public struct UniquePickup : IEquatable<UniquePickup>
    {
        public PickupIndex pickupIndex;
        public float decayValue;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            decayValue = 0;
        }

        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public bool isValid => pickupIndex.isValid;

        public UniquePickup WithPickupIndex(PickupIndex index) => new UniquePickup(index) { decayValue = decayValue };

        public bool Equals(UniquePickup other) => pickupIndex == other.pickupIndex && decayValue == other.decayValue;
        public override bool Equals(object obj) => obj is UniquePickup other && Equals(other);
        public override int GetHashCode() => pickupIndex.GetHashCode();
        public static bool operator ==(UniquePickup a, UniquePickup b) => a.Equals(b);
        public static bool operator !=(UniquePickup a, UniquePickup b) => !a.Equals(b);
        public override string ToString() => pickupIndex.ToString();
    }

    /// <summary>Pickups of one tier may turn into one another (the recycler, temporary items).</summary>
    public static class PickupTransmutationManager
    {
        public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex pickupIndex)
        {
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            if (def == null) return null;
            if (def.equipmentIndex != EquipmentIndex.None)
                return PickupCatalog.allPickupIndices.Where(p => PickupCatalog.GetPickupDef(p).equipmentIndex != EquipmentIndex.None).ToArray();
            if (def.itemTier == ItemTier.NoTier || def.itemTier == ItemTier.Lunar) return null;
            return PickupCatalog.allPickupIndices.Where(p => PickupCatalog.GetPickupDef(p).itemTier == def.itemTier && ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(p).itemIndex).DoesNotContainTag(ItemTag.Scrap)).ToArray();
        }
    }

    public abstract class PickupDropTable : ScriptableObject
    {
        public UniquePickup GeneratePickup(Xoroshiro128Plus rng) => GeneratePickupPreReplacement(rng);

        protected abstract UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng);

        /// <summary>Up to the desired count of different pickups.</summary>
        public virtual void GenerateDistinctPickups(List<UniquePickup> dest, int desiredCount, Xoroshiro128Plus rng)
        {
            for (int tries = 0; dest.Count < desiredCount && tries < desiredCount * 10; tries++)
            {
                UniquePickup pickup = GeneratePickup(rng);
                if (pickup.isValid && !dest.Contains(pickup)) dest.Add(pickup);
            }
        }
    }

    /// <summary>Draws from the items of the tiers it allows, by weight.</summary>
    public class BasicPickupDropTable : PickupDropTable
    {
        public float tier1Weight, tier2Weight, tier3Weight, bossWeight, lunarWeight, equipmentWeight;
        private WeightedSelection<UniquePickup> selector;

        private WeightedSelection<UniquePickup> Selector()
        {
            if (selector != null) return selector;
            selector = new WeightedSelection<UniquePickup>();
            foreach (PickupIndex p in PickupCatalog.allPickupIndices)
            {
                PickupDef def = PickupCatalog.GetPickupDef(p);
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item && item.DoesNotContainTag(ItemTag.Scrap) && item.DoesNotContainTag(ItemTag.WorldUnique))
                {
                    float weight = item.tier switch { ItemTier.Tier1 => tier1Weight, ItemTier.Tier2 => tier2Weight, ItemTier.Tier3 => tier3Weight, ItemTier.Boss => bossWeight, ItemTier.Lunar => lunarWeight, _ => 0 };
                    if (weight > 0) selector.AddChoice(new UniquePickup(p), weight);
                }
                else if (def.equipmentIndex != EquipmentIndex.None && equipmentWeight > 0)
                {
                    selector.AddChoice(new UniquePickup(p), equipmentWeight);
                }
            }
            return selector;
        }

        protected override UniquePickup GeneratePickupPreReplacement(Xoroshiro128Plus rng) =>
            Selector().Count == 0 ? UniquePickup.none : Selector().Evaluate(rng.nextNormalizedFloat);
    }

    public enum BuffIndex
    {
        None = -1,
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool isDebuff;
    }

    public static class BuffCatalog
    {
        public static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static BuffIndex[] debuffIndiciesRandomEligible = Array.Empty<BuffIndex>();

        [SystemInitializer]
        private static void Init()
        {
            buffDefs = ContentManager.buffDefs.ToArray();
            for (int i = 0; i < buffDefs.Length; i++) buffDefs[i].buffIndex = (BuffIndex)i;
            debuffIndiciesRandomEligible = buffDefs.Where(b => b.isDebuff).Select(b => b.buffIndex).ToArray();
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef LunarTrinket, BonusGoldPackOnKill, Syringe, Hoof, Tooth, Crowbar, ScrapWhite, PriorityScrapWhite,
                Feather, Infusion, Missile, ScrapGreen, Behemoth, ExtraLife, Clover, ScrapRed, Knurl, CloverVoid;
            public static ItemDef RandomlyLunar;
        }

        public static class Buffs
        {
            public static BuffDef Immune, Intangible, Slow, Weak, Cripple, Bleeding;
        }
    }

    public static class DLC2Content
    {
        public static class Items
        {
            public static ItemDef ItemDropChanceOnKill;
            public static ItemDef LowerPricedChests;
            public static ItemDef ExtraShrineItem;
        }
    }

    public static class DLC3Content
    {
        public static class Items
        {
            public static ItemDef MasterCore;
        }
    }

    public static class DLC4Content
    {
        public static class Items
        {
            public static ItemDef PageDie;
        }
    }

    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy,
        Normal,
        Hard,
        Eclipse1,
        Eclipse2,
        Eclipse3,
        Eclipse4,
        Eclipse5,
        Eclipse6,
        Eclipse7,
        Eclipse8,
        Count,
    }

    public class DifficultyDef
    {
        public string nameToken;
        public float scalingValue;
    }

    public static class DifficultyCatalog
    {
        /// <summary>
        /// A new def is built on every call, with scaling 1 plus 0.5 per index step (Normal gives
        /// 1.5, Hard 2). The game instead returns its registered defs, where Normal's scaling value
        /// is 2 and Hard's is 3.
        /// </summary>
        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) =>
            index >= 0 && index < DifficultyIndex.Count ? new DifficultyDef { nameToken = "DIFFICULTY_" + index.ToString().ToUpperInvariant() + "_NAME", scalingValue = 1 + (int)index * 0.5f } : null;
    }

    public class UnlockableDef : ScriptableObject
    {
    }

    public class SurvivorDef : ScriptableObject
    {
        public string cachedName, displayNameToken;
        public GameObject bodyPrefab;
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] allSurvivorDefs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => allSurvivorDefs;

        [SystemInitializer(typeof(BodyCatalog))]
        private static void Init() => allSurvivorDefs = ContentManager.survivorDefs.ToArray();
    }

    public enum BodyIndex
    {
        None = -1,
    }

    public static class BodyCatalog
    {
        private static GameObject[] bodyPrefabs = Array.Empty<GameObject>();

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab) => (BodyIndex)Array.IndexOf(bodyPrefabs, bodyPrefab);
        public static GameObject GetBodyPrefab(BodyIndex index) => bodyPrefabs.GetSafe((int)index);
        public static GenericSkill[] GetBodyPrefabSkillSlots(BodyIndex index) => GetBodyPrefab(index)?.GetComponents<GenericSkill>();

        [SystemInitializer]
        private static void Init() => bodyPrefabs = ContentManager.bodyPrefabs.ToArray();
    }

    public class GenericSkill : MonoBehaviour
    {
        public SkillFamily skillFamily;
    }

    public static class MasterCatalog
    {
        public static CharacterMaster[] allMasters = Array.Empty<CharacterMaster>();

        [SystemInitializer]
        private static void Init() => allMasters = ContentManager.masterPrefabs.Select(m => m.GetComponent<CharacterMaster>()).ToArray();
    }
}

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillNameToken;
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : ScriptableObject
    {
        public RuleChoiceDef enabledChoice;
        public EntitlementManagement.EntitlementDef requiredEntitlement;
        public UnityEngine.AddressableAssets.AssetReferenceSprite iconSpriteReference, disabledIconSpriteReference;
    }

    public static class ExpansionCatalog
    {
        public static ExpansionDef[] expansionDefs = Array.Empty<ExpansionDef>();

        [SystemInitializer]
        private static void Init() => expansionDefs = ContentManager.expansionDefs.ToArray();
    }
}

namespace RoR2.EntitlementManagement
{
    public class EntitlementDef : ScriptableObject
    {
    }

    /// <summary>Which entitlements the players own.</summary>
    public class EntitlementTracker
    {
        public readonly HashSet<EntitlementDef> owned = new HashSet<EntitlementDef>();

        public bool AnyUserHasEntitlement(EntitlementDef entitlementDef) => entitlementDef == null || owned.Contains(entitlementDef);
    }

    public static class EntitlementManager
    {
        public static readonly EntitlementTracker networkUserEntitlementTracker = new EntitlementTracker();
    }
}

namespace RoR2
{
    public class ArtifactDef : ScriptableObject
    {
        public string cachedName;
        public ExpansionDef requiredExpansion;
    }

    public static class ArtifactCatalog
    {
        public static ArtifactDef[] artifactDefs = Array.Empty<ArtifactDef>();

        [SystemInitializer]
        private static void Init() => artifactDefs = ContentManager.artifactDefs.ToArray();
    }
}

namespace RoR2.ContentManagement
{
    /// <summary>The game's content, plus what mods add before the catalogs are built.</summary>
    public static class ContentManager
    {
        public static readonly List<ItemDef> itemDefs = new List<ItemDef>();
        public static readonly List<EquipmentDef> equipmentDefs = new List<EquipmentDef>();
        public static readonly List<BuffDef> buffDefs = new List<BuffDef>();
        public static readonly List<ExpansionDef> expansionDefs = new List<ExpansionDef>();
        public static readonly List<ArtifactDef> artifactDefs = new List<ArtifactDef>();
        public static readonly List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static readonly List<GameObject> bodyPrefabs = new List<GameObject>();
        public static readonly List<GameObject> masterPrefabs = new List<GameObject>();
        public static readonly List<GameObject> effectPrefabs = new List<GameObject>();
        public static readonly List<GameObject> projectilePrefabs = new List<GameObject>();
        public static GameObject[] networkedObjectPrefabs = Array.Empty<GameObject>();
    }
}
