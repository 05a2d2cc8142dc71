// Stand-in for the game's interactables and the rewards they drop: chests, shops, shrines, the
// teleporter and its boss group, pickups and pickup pickers, the recycler, printers' item costs.
using System;
using System.Collections.Generic;
using System.Linq;
using HG;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public class Interactor : MonoBehaviour
    {
    }

    public enum Interactability
    {
        Disabled,
        ConditionsNotMet,
        Available,
    }

    public class GenericInteraction : NetworkBehaviour
    {
        public class InteractorUnityEvent : UnityEvent<Interactor>
        {
        }

        public InteractorUnityEvent onActivation = new InteractorUnityEvent();
        public Interactability interactability = Interactability.Available;

        public Interactability Networkinteractability { get => interactability; set => interactability = value; }
    }

    public enum CostTypeIndex
    {
        None = -1,
        Equipment,
        WhiteItem,
        GreenItem,
        RedItem,
        BossItem,
        LunarItemOrEquipment,
    }

    public class CostTypeDef
    {
        public delegate void PayCostDelegate(PayCostContext context, PayCostResults result);

        public class PayCostContext
        {
            public Xoroshiro128Plus rng;
            public int cost;
            public CostTypeDef costTypeDef;
            public Interactor activator;
            public CharacterBody activatorBody;
            public CharacterMaster activatorMaster;
            public Inventory activatorInventory;
            public GameObject purchasedObject;
            public ItemIndex avoidedItemIndex = ItemIndex.None;
        }

        public class PayCostResults
        {
            public List<ItemIndex> itemsTaken = new List<ItemIndex>();
        }

        public ItemTier itemTier = ItemTier.NoTier;
        public PayCostDelegate payCost;

        public void PayCost(PayCostContext context, PayCostResults results) => payCost?.Invoke(context, results);
    }

    public static partial class CostTypeCatalog
    {
        private static CostTypeDef[] costTypeDefs = Array.Empty<CostTypeDef>();

        public static int costTypeCount => costTypeDefs.Length;
        public static CostTypeDef GetCostTypeDef(CostTypeIndex index) => costTypeDefs.GetSafe((int)index);

        /// <summary>The equipment cost, then one item cost per tier that printers and cauldrons take.</summary>
        [SystemInitializer(typeof(ItemCatalog))]
        private static void Init()
        {
            var defs = new List<CostTypeDef> { new CostTypeDef { payCost = (context, results) => context.activatorInventory.SetEquipmentIndex(EquipmentIndex.None) } };
            foreach (ItemTier tier in new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.Boss, ItemTier.Lunar })
                defs.Add(new CostTypeDef { itemTier = tier, payCost = PayCostItems });
            costTypeDefs = defs.ToArray();

            // Takes the cost in items of the cost's tier: priority scrap first, then scrap, then the
            // other items, each drawn by how many the activator holds; the avoided item is never taken.
            void PayCostItems(CostTypeDef.PayCostContext context, CostTypeDef.PayCostResults results)
            {
                Inventory inventory = context.activatorInventory;
                List<ItemIndex> itemsToTake = new List<ItemIndex>();
                var priorityScrap = new WeightedSelection<ItemIndex>();
                var scrap = new WeightedSelection<ItemIndex>();
                var others = new WeightedSelection<ItemIndex>();
                foreach (ItemIndex item in inventory.itemAcquisitionOrder)
                {
                    ItemDef def = ItemCatalog.GetItemDef(item);
                    int count = inventory.GetItemCountPermanent(item);
                    if (def.tier == context.costTypeDef.itemTier && def.canRemove && count > 0)
                        (def.ContainsTag(ItemTag.PriorityScrap) ? priorityScrap : def.ContainsTag(ItemTag.Scrap) ? scrap : others).AddChoice(item, count);
                }
                TakeItemsFromWeightedSelection(priorityScrap);
                TakeItemsFromWeightedSelection(scrap);
                TakeItemsFromWeightedSelection(others);
                foreach (ItemIndex item in itemsToTake) inventory.RemoveItemPermanent(item);
                results.itemsTaken.AddRange(itemsToTake);

                // One draw per item until the cost is met; a drawn avoided item leaves the selection.
                void TakeItemsFromWeightedSelection(WeightedSelection<ItemIndex> selection)
                {
                    while (itemsToTake.Count < context.cost && selection.Count > 0)
                    {
                        int index = selection.EvaluateToChoiceIndex(context.rng.nextNormalizedFloat);
                        WeightedSelection<ItemIndex>.ChoiceInfo choice = selection.GetChoice(index);
                        bool avoided = choice.value == context.avoidedItemIndex;
                        if (avoided || choice.weight <= 1) selection.RemoveChoice(index);
                        else selection.ModifyChoiceWeight(index, choice.weight - 1);
                        if (!avoided) itemsToTake.Add(choice.value);
                    }
                }
            }
        }
    }

    public class PurchaseInteraction : NetworkBehaviour
    {
        public CostTypeIndex costType;
        public int cost;
        public bool saleStarCompatible;
        public Xoroshiro128Plus rng;

        private void Awake()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }

        public void OnInteractionBegin(Interactor activator) => throw new NotImplementedException();
    }

    public class ChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public int dropCount = 1;
        public Xoroshiro128Plus rng;

        private void Start()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }

        /// <summary>Drops its count of items from its drop table, drawn with its own stream.</summary>
        public void BaseItemDrop()
        {
            for (int i = 0; i < dropCount; i++)
                PickupDropletController.CreatePickupDroplet(dropTable.GeneratePickup(rng), transform.position, Vector3.up * 20f);
        }
    }

    public class OptionChestBehavior : NetworkBehaviour
    {
        public PickupDropTable dropTable;
        public Xoroshiro128Plus rng;

        private void Start()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }
    }

    public class MultiShopController : NetworkBehaviour
    {
        public GameObject[] terminalGameObjects = Array.Empty<GameObject>();
        public Xoroshiro128Plus rng;

        private void Awake()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }
    }

    public class ShopTerminalBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = UniquePickup.none;
        public bool hidden, hasBeenPurchased;
        public PickupDropTable dropTable;
        public MultiShopController serverMultiShopController;
        public Xoroshiro128Plus rng;

        private void Start()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }

        public void SetPickup(UniquePickup newPickup, bool newHidden)
        {
            pickup = newPickup;
            hidden = newHidden;
        }

        /// <summary>The bought terminal drops what it holds.</summary>
        public void DropPickup()
        {
            hasBeenPurchased = true;
            PickupDropletController.CreatePickupDroplet(pickup, transform.position, Vector3.up * 20f);
        }

        public void RerollPickup() => throw new NotImplementedException();

        public static UniquePickup? GenerateReroll(UniquePickup original, PickupDropTable dropTable, Xoroshiro128Plus rng) => throw new NotImplementedException();
    }

    public class PickupDistributorBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = UniquePickup.none;
        public PickupDropTable dropTable;

        public void RerollPickup() => throw new NotImplementedException();
    }

    public class ShrineChanceBehavior : NetworkBehaviour
    {
        public float failureChance = 0.45f;
        public PickupDropTable dropTable;
        public Xoroshiro128Plus rng;

        private void Start()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }

        /// <summary>One paid try: the shrine's stream says whether it pays out; the activator's chance
        /// doll may then raise the payout a tier.</summary>
        public void AddShrineStack(Interactor activator)
        {
            CharacterBody body = activator.GetComponent<CharacterBody>();
            if (rng.nextNormalizedFloat > failureChance)
            {
                UniquePickup pickup = dropTable.GeneratePickup(rng);
                int dolls = body.inventory ? body.inventory.GetItemCountEffective(DLC2Content.Items.ExtraShrineItem) : 0;
                if (dolls > 0 && Util.CheckRoll(30f + 10f * (dolls - 1), body.master))
                {
                    bool white = PickupCatalog.GetPickupDef(pickup.pickupIndex)?.itemTier == ItemTier.Tier1;
                    pickup = new UniquePickup(rng.NextElementUniform(white ? Run.instance.availableTier2DropList : Run.instance.availableTier3DropList));
                }
                PickupDropletController.CreatePickupDroplet(pickup, transform.position, Vector3.up * 20f);
            }
        }
    }

    public class HalcyoniteShrineInteractable : NetworkBehaviour
    {
        internal Xoroshiro128Plus rng;

        private void Start() => throw new NotImplementedException();

        public void DrainConditionMet() => throw new NotImplementedException();

        public void DropRewards() => throw new NotImplementedException();
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public class InteractableSpawnCard : SpawnCard
    {
    }

    public class PortalSpawner : MonoBehaviour
    {
        public string spawnMessageToken, spawnPreviewMessageToken, previewChildName;
        public InteractableSpawnCard portalSpawnCard;
        public string[] invalidStages = Array.Empty<string>();
    }

    public class GenericPickupController : MonoBehaviour
    {
        private UniquePickup _pickup;

        public UniquePickup pickup { get => _pickup; set => _pickup = value; }
    }

    public static class PickupDropletController
    {
        public static readonly List<(UniquePickup pickup, Vector3 position, Vector3 velocity)> created = new List<(UniquePickup, Vector3, Vector3)>();

        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity) => created.Add((pickup, position, velocity));
    }

    public struct EquipmentLocation
    {
        public int slot;
    }

    public class EquipmentSlot : NetworkBehaviour
    {
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        /// <summary>Turns the nearest pickup into another of its group, drawn from the run's treasure stream.</summary>
        public bool FireRecycle()
        {
            GenericPickupController target = FindObjectsOfType<GenericPickupController>().OrderBy(p => (p.transform.position - transform.position).sqrMagnitude).FirstOrDefault();
            PickupIndex[] group = target ? PickupTransmutationManager.GetAvailableGroupFromPickupIndex(target.pickup.pickupIndex) : null;
            if (group == null || group.Length == 0) return false;
            target.pickup = target.pickup.WithPickupIndex(Run.instance.treasureRng.NextElementUniform(group));
            return true;
        }
    }

    public class DirectorCard
    {
        public SpawnCard spawnCard;

        public SpawnCard GetSpawnCard() => spawnCard;
    }

    public class CombatDirector : MonoBehaviour
    {
        public DirectorCard currentMonsterCard;
    }

    public class BossGroup : MonoBehaviour
    {
        public Xoroshiro128Plus rng;
        public List<PickupDropTable> bossDropTables = new List<PickupDropTable>();
        public bool skipTotalChoicesDepressed;
        public PickupDropTable dropTable;

        /// <summary>The boss rewards follow the run's boss reward stream.</summary>
        private void Awake() => rng = new Xoroshiro128Plus(Run.instance.bossRewardRng.nextUlong);

        public void DropRewards() => throw new NotImplementedException();
    }

    public class TeleporterInteraction : NetworkBehaviour
    {
        public enum ActivationState
        {
            Idle,
            IdleToCharging,
            Charging,
            Charged,
            Finished,
        }

        public static TeleporterInteraction instance;
        public bool locked;
        public ActivationState activationState;
        public bool isAccessingCodes;
        public CombatDirector companionBoss;

        public bool shouldAttemptToSpawnShopPortal { get; set; }
        public float baseShopSpawnChance = 0.375f;
        public Xoroshiro128Plus rng;

        private void Awake() => instance = this;

        /// <summary>Whether a shop portal opens when the teleporter is charged is rolled as it starts.</summary>
        private void Start()
        {
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.stageRng.nextUlong : 0);
            shouldAttemptToSpawnShopPortal = rng.nextNormalizedFloat < baseShopSpawnChance;
        }
    }

    public class MoonBatteryMissionController : NetworkBehaviour
    {
        public int _numRequiredBatteries;
        public GameObject[] batteryHolders = new GameObject[4];

        public int numRequiredBatteries => _numRequiredBatteries;

        /// <summary>Every pillar on the moon must be charged.</summary>
        private void Awake() => _numRequiredBatteries = batteryHolders.Length;
    }

    public class PickupPickerController : NetworkBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;
        }

        public Option[] options = Array.Empty<Option>();

        public static Option[] GenerateOptionsFromDropTablePlusForcedStorm(int numOptions, PickupDropTable dropTable, PickupDropTable stormDropTable, Xoroshiro128Plus rng) => throw new NotImplementedException();

        public void RerollCurrentOptions() => throw new NotImplementedException();
    }

    public static partial class Util
    {
        public static ItemIndex RollTemporaryItemFromItemIndex(ItemIndex itemIndex) => throw new NotImplementedException();
    }

    public class SolusFight : NetworkBehaviour
    {
        public void TriggerServer() => throw new NotImplementedException();
        public void TriggerSirensCallPortal() => throw new NotImplementedException();
        public bool RunHasRequiredExpansion() => throw new NotImplementedException();
        public void OverrideBossFight() => throw new NotImplementedException();
    }

    public class SolusWebMissionController : NetworkBehaviour
    {
        public GameObject PortalPrefab, VoidPrefab;
    }

    public class AccessCodesMissionController : NetworkBehaviour
    {
        public static AccessCodesMissionController instance;

        public void ActivateCode() => throw new NotImplementedException();

        public void OnStartServer() => throw new NotImplementedException();
    }

    public class DrifterCleanupController : NetworkBehaviour
    {
        public Xoroshiro128Plus rng;

        public void InitRng() => throw new NotImplementedException();
    }

    public class CraftingController : NetworkBehaviour
    {
        public bool CanTakePickupAfterUseByIngredientSlots(PickupIndex pickupIndex, PickupIndex[] consumedIngredients) => throw new NotImplementedException();
    }

    public static class CraftableCatalog
    {
        public class RecipeEntry
        {
            public PickupIndex result;
            public PickupIndex[] ingredients = Array.Empty<PickupIndex>();

            public IEnumerable<PickupIndex> GetOtherIngredients(PickupIndex[] consumedIngredients) => throw new NotImplementedException();
            public bool ValidateSelection(Inventory inventory) => throw new NotImplementedException();
        }

        public static readonly Dictionary<PickupIndex, List<RecipeEntry>> resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
    }

    public class TinkerableObjectAttributes : MonoBehaviour
    {
    }
}

namespace RoR2.PointOfInterest
{
    public class PointOfInterest : MonoBehaviour
    {
    }
}

namespace RoR2.Items
{
    public static class RandomlyLunarUtils
    {
        public static UniquePickup CheckForLunarReplacement(UniquePickup pickup, Xoroshiro128Plus rng) => throw new NotImplementedException();

        public static void CheckForLunarReplacementUniqueArray(PickupIndex[] pickupIndices, Xoroshiro128Plus rng) => throw new NotImplementedException();
    }
}

namespace RoR2.Artifacts
{
    public static class EnigmaArtifactManager
    {
        public static Xoroshiro128Plus serverInitialEquipmentRng, serverActivationEquipmentRng;

        public static EquipmentIndex GetRandomEquipment(Xoroshiro128Plus rng, int offset) => throw new NotImplementedException();

        public static void TriggerEnigmaServer(EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex, in EquipmentLocation location) => throw new NotImplementedException();
    }
}

namespace RoR2.Projectile
{
    public class TinkerProjectile : MonoBehaviour
    {
        public void ManageMonster(CharacterBody monster) => throw new NotImplementedException();
    }

}

namespace RoR2
{
    public static class ProjectileCatalog
    {
        private static GameObject[] projectilePrefabs = Array.Empty<GameObject>();

        public static int FindProjectileIndex(string projectileName) => Array.FindIndex(projectilePrefabs, p => p.name == projectileName);
        public static GameObject GetProjectilePrefab(int projectileIndex) => projectilePrefabs.GetSafe(projectileIndex);

        [SystemInitializer]
        private static void Init() => projectilePrefabs = ContentManagement.ContentManager.projectilePrefabs.ToArray();
    }
}
