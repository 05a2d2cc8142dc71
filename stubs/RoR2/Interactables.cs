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

        /// <summary>The activator pays the cost; a chest then opens, with one extra drop when it
        /// takes sale stars, the activator holds one and its 30% roll succeeds.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            CharacterBody body = activator.GetComponent<CharacterBody>();
            CharacterMaster master = body ? body.master : null;
            CostTypeDef costTypeDef = CostTypeCatalog.GetCostTypeDef(costType);
            costTypeDef?.PayCost(new CostTypeDef.PayCostContext
            {
                rng = rng, cost = cost, costTypeDef = costTypeDef, activator = activator, activatorBody = body,
                activatorMaster = master, activatorInventory = master ? master.inventory : null, purchasedObject = gameObject,
            }, new CostTypeDef.PayCostResults());
            ChestBehavior chest = GetComponent<ChestBehavior>();
            if (!chest) return;
            int count = 1;
            if (saleStarCompatible && master && master.inventory.GetItemCountEffective(DLC2Content.Items.LowerPricedChests) > 0 && Util.CheckRoll(30f, master)) count++;
            chest.dropCount = count;
            chest.BaseItemDrop();
        }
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
        [MethodImpl(MethodImplOptions.NoInlining)]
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

        /// <summary>A terminal with a drop table of its own (not filled by a multi-shop) draws its pickup.</summary>
        private void Start()
        {
            if (!NetworkServer.active) return;
            rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
            if (dropTable && !pickup.isValid) SetPickup(dropTable.GeneratePickup(rng), hidden);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPickup(UniquePickup newPickup, bool newHidden)
        {
            pickup = newPickup;
            hidden = newHidden;
        }

        /// <summary>The bought terminal drops what it holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropPickup()
        {
            hasBeenPurchased = true;
            PickupDropletController.CreatePickupDroplet(pickup, transform.position, Vector3.up * 20f);
        }

        /// <summary>The tinker turns the held pickup into another one of the terminal's drop table.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RerollPickup()
        {
            UniquePickup? newPickup = GenerateReroll(pickup, dropTable, rng);
            if (newPickup.HasValue) SetPickup(newPickup.Value, hidden);
        }

        /// <summary>A pickup of the drop table other than the original, or none when the table
        /// gives nothing else.</summary>
        public static UniquePickup? GenerateReroll(UniquePickup original, PickupDropTable dropTable, Xoroshiro128Plus rng)
        {
            for (int tries = 0; dropTable && tries < 10; tries++)
            {
                UniquePickup pickup = dropTable.GeneratePickup(rng);
                if (pickup.isValid && pickup.pickupIndex != original.pickupIndex) return original.WithPickupIndex(pickup.pickupIndex);
            }
            return null;
        }
    }

    /// <summary>Holds a pickup of its drop table for the players; the tinker rerolls it as it does
    /// a terminal's.</summary>
    public class PickupDistributorBehavior : NetworkBehaviour
    {
        public UniquePickup pickup = UniquePickup.none;
        public PickupDropTable dropTable;
        public Xoroshiro128Plus rng;

        private void Start()
        {
            if (NetworkServer.active) rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RerollPickup()
        {
            UniquePickup? newPickup = ShopTerminalBehavior.GenerateReroll(pickup, dropTable, rng);
            if (newPickup.HasValue) pickup = newPickup.Value;
        }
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

        /// <summary>The portals that will open when the shrine is drained show their preview.</summary>
        private void Start()
        {
            foreach (PortalSpawner spawner in GetComponents<PortalSpawner>()) spawner.ShowPreview();
        }

        /// <summary>Drained: the rewards get their stream and the portals open.</summary>
        public void DrainConditionMet()
        {
            rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
            foreach (PortalSpawner spawner in GetComponents<PortalSpawner>()) spawner.SpawnPortal();
        }

        /// <summary>The drained shrine pays a green item per player, thrown out from a random angle.</summary>
        public void DropRewards()
        {
            int count = Math.Max(1, PlayerCharacterMasterController.instances.Count);
            float angle = UnityEngine.Random.Range(0, 360);
            for (int i = 0; i < count; i++)
                PickupDropletController.CreatePickupDroplet(new UniquePickup(rng.NextElementUniform(Run.instance.availableTier2DropList)), transform.position, BossGroup.DropVelocity(angle + 360f * i / count));
        }
    }

    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
    }

    public class InteractableSpawnCard : SpawnCard
    {
    }

    /// <summary>Opens its card's portal beside its object, except on the stages listed as invalid.</summary>
    public class PortalSpawner : MonoBehaviour
    {
        public string spawnMessageToken, spawnPreviewMessageToken, previewChildName;
        public InteractableSpawnCard portalSpawnCard;
        public string[] invalidStages = Array.Empty<string>();

        private bool validStage => portalSpawnCard && !invalidStages.Contains(SceneCatalog.mostRecentSceneDef?.baseSceneName);

        /// <summary>The indicator child shows and the message tells that the portal will open.</summary>
        public void ShowPreview()
        {
            if (!validStage) return;
            transform.Find(previewChildName)?.gameObject.SetActive(true);
            Debug.Log(spawnPreviewMessageToken);
        }

        public GameObject SpawnPortal()
        {
            if (!validStage) return null;
            Debug.Log(spawnMessageToken);
            return Instantiate(portalSpawnCard.prefab, transform.position + Vector3.forward * 10f, transform.rotation);
        }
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

        /// <summary>A reward per player from the drop table (a green item without one), thrown out
        /// around the group from a random angle.</summary>
        public void DropRewards()
        {
            int count = Math.Max(1, PlayerCharacterMasterController.instances.Count);
            float angle = UnityEngine.Random.Range(0, 360);
            for (int i = 0; i < count; i++)
            {
                UniquePickup pickup = dropTable ? dropTable.GeneratePickup(rng) : new UniquePickup(rng.NextElementUniform(Run.instance.availableTier2DropList));
                PickupDropletController.CreatePickupDroplet(pickup, transform.position, DropVelocity(angle + 360f * i / count));
            }
        }

        /// <summary>Up and outwards, the angle in degrees around the vertical.</summary>
        internal static Vector3 DropVelocity(float angle) => new Vector3(5f * (float)Math.Sin(angle * Math.PI / 180), 20f, 5f * (float)Math.Cos(angle * Math.PI / 180));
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

        /// <summary>numOptions different choices from the drop table, the last of them from the storm's.</summary>
        public static Option[] GenerateOptionsFromDropTablePlusForcedStorm(int numOptions, PickupDropTable dropTable, PickupDropTable stormDropTable, Xoroshiro128Plus rng)
        {
            var pickups = new List<UniquePickup>();
            dropTable.GenerateDistinctPickups(pickups, numOptions, rng);
            if (pickups.Count > 0) pickups.RemoveAt(pickups.Count - 1);
            pickups.Add(stormDropTable.GeneratePickup(rng));
            return pickups.Select(p => new Option { pickup = p, available = true }).ToArray();
        }

        /// <summary>Each option turns into another pickup of its group, drawn from the run's
        /// treasure stream.</summary>
        public void RerollCurrentOptions()
        {
            Xoroshiro128Plus rng = Run.instance.treasureRng;
            for (int i = 0; i < options.Length; i++)
            {
                UniquePickup original = options[i].pickup;
                PickupIndex[] group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(original.pickupIndex);
                if (group != null && group.Length > 0) options[i].pickup = original.WithPickupIndex(rng.NextElementUniform(group));
            }
        }
    }

    public static partial class Util
    {
        /// <summary>A temporary item of the given item's group, drawn unseeded; none when the group
        /// allows none.</summary>
        public static ItemIndex RollTemporaryItemFromItemIndex(ItemIndex itemIndex)
        {
            static bool PickupIsNonBlacklistedItem(PickupIndex pickupIndex)
            {
                ItemDef itemDef = ItemCatalog.GetItemDef(PickupCatalog.GetPickupDef(pickupIndex)?.itemIndex ?? ItemIndex.None);
                return itemDef && itemDef.DoesNotContainTag(ItemTag.NoTemporary) && itemDef.DoesNotContainTag(ItemTag.Scrap) && itemDef.DoesNotContainTag(ItemTag.WorldUnique);
            }
            PickupIndex[] candidates = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(PickupCatalog.FindPickupIndex(itemIndex))?.Where(PickupIsNonBlacklistedItem).ToArray();
            if (candidates == null || candidates.Length == 0) return ItemIndex.None;
            return PickupCatalog.GetPickupDef(candidates[UnityEngine.Random.Range(0, candidates.Length)]).itemIndex;
        }
    }

    /// <summary>The Solus fight, in runs with its expansion: once triggered, its director becomes
    /// the teleporter's companion boss and the sirens' call portal opens.</summary>
    public class SolusFight : NetworkBehaviour
    {
        public ExpansionManagement.ExpansionDef requiredExpansion;
        public GameObject sirensCallPortal;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerServer()
        {
            if (!RunHasRequiredExpansion()) return;
            OverrideBossFight();
            TriggerSirensCallPortal();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerSirensCallPortal() => sirensCallPortal = new GameObject("SirensCallPortal");

        public bool RunHasRequiredExpansion() => Run.instance && Run.instance.IsExpansionEnabled(requiredExpansion);

        public void OverrideBossFight() => TeleporterInteraction.instance.companionBoss = GetComponent<CombatDirector>();
    }

    /// <summary>The solus web's mission, on the object of its boss group, with the portal and the
    /// void it opens.</summary>
    public class SolusWebMissionController : NetworkBehaviour
    {
        public GameObject PortalPrefab, VoidPrefab;

        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
    }

    /// <summary>The access codes mission: its group's points of interest hold the codes, activated
    /// one after the other.</summary>
    public class AccessCodesMissionController : NetworkBehaviour
    {
        public static AccessCodesMissionController instance;
        public PointOfInterest.PointOfInterest[] codeNodes = Array.Empty<PointOfInterest.PointOfInterest>();
        public PointOfInterest.PointOfInterest activeCode;

        private void OnDisable() => SingletonHelper.Unassign(ref instance, this);

        /// <summary>The mission starts with the points of interest of its group; the game lets any
        /// number of them through.</summary>
        public override void OnStartServer()
        {
            PointOfInterest.PointOfInterest[] points = transform.parent ? transform.parent.GetComponentsInChildren<PointOfInterest.PointOfInterest>() : Array.Empty<PointOfInterest.PointOfInterest>();
            if (points.Length >= 0)
            {
                codeNodes = points;
                SingletonHelper.Assign(ref instance, this);
            }
        }

        /// <summary>The next code node becomes the active code.</summary>
        public void ActivateCode()
        {
            int next = Array.IndexOf(codeNodes, activeCode) + 1;
            activeCode = next < codeNodes.Length ? codeNodes[next] : null;
        }
    }

    /// <summary>The drifter's cleanup: its rolls draw from its own stream, seeded as it wakes.</summary>
    public class DrifterCleanupController : NetworkBehaviour
    {
        public Xoroshiro128Plus rng;

        private void Awake()
        {
            if (NetworkServer.active) InitRng();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitRng() => rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
    }

    /// <summary>The crafter: an ingredient put in may be taken back unless the craft consumed it.</summary>
    public class CraftingController : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanTakePickupAfterUseByIngredientSlots(PickupIndex pickupIndex, PickupIndex[] consumedIngredients) => Array.IndexOf(consumedIngredients, pickupIndex) < 0;
    }

    /// <summary>The crafting recipes by their result, built from the content's recipes at load.</summary>
    public static class CraftableCatalog
    {
        public class RecipeEntry
        {
            public PickupIndex result;
            public PickupIndex[] ingredients = Array.Empty<PickupIndex>();

            /// <summary>The ingredients still wanted once the consumed ones are in.</summary>
            public IEnumerable<PickupIndex> GetOtherIngredients(PickupIndex[] consumedIngredients)
            {
                List<PickupIndex> others = ingredients.ToList();
                foreach (PickupIndex consumed in consumedIngredients) others.Remove(consumed);
                return others;
            }

            /// <summary>Whether the inventory holds every ingredient.</summary>
            public bool ValidateSelection(Inventory inventory) =>
                ingredients.GroupBy(i => i).All(g => inventory.GetItemCountPermanent(PickupCatalog.GetPickupDef(g.Key).itemIndex) >= g.Count());
        }

        internal static readonly List<(ItemDef result, ItemDef[] ingredients)> recipes = new List<(ItemDef, ItemDef[])>();
        public static readonly Dictionary<PickupIndex, List<RecipeEntry>> resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();

        [SystemInitializer(typeof(PickupCatalog))]
        private static void Init()
        {
            foreach ((ItemDef result, ItemDef[] ingredients) in recipes)
            {
                var entry = new RecipeEntry { result = PickupCatalog.FindPickupIndex(result.itemIndex), ingredients = ingredients.Select(i => PickupCatalog.FindPickupIndex(i.itemIndex)).ToArray() };
                if (!resultToRecipeSearchTable.TryGetValue(entry.result, out List<RecipeEntry> list)) resultToRecipeSearchTable[entry.result] = list = new List<RecipeEntry>();
                list.Add(entry);
            }
        }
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
    /// <summary>Eulogy Zero: each one the players hold gives a pickup that is not lunar a 5% chance
    /// to become one of the run's lunar drops.</summary>
    public static class RandomlyLunarUtils
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UniquePickup CheckForLunarReplacement(UniquePickup pickup, Xoroshiro128Plus rng) => pickup.WithPickupIndex(Replace(pickup.pickupIndex, rng));

        public static void CheckForLunarReplacementUniqueArray(PickupIndex[] pickupIndices, Xoroshiro128Plus rng)
        {
            for (int i = 0; i < pickupIndices.Length; i++) pickupIndices[i] = Replace(pickupIndices[i], rng);
        }

        private static PickupIndex Replace(PickupIndex pickupIndex, Xoroshiro128Plus rng)
        {
            int count = PlayerCharacterMasterController.instances.Sum(p => p.master.inventory.GetItemCountEffective(RoR2Content.Items.RandomlyLunar));
            PickupDef def = PickupCatalog.GetPickupDef(pickupIndex);
            List<PickupIndex> lunar = Run.instance.availableLunarCombinedDropList;
            if (count == 0 || def == null || def.itemTier == ItemTier.Lunar || EquipmentCatalog.GetEquipmentDef(def.equipmentIndex)?.isLunar == true || lunar.Count == 0) return pickupIndex;
            return rng.nextNormalizedFloat < 0.05f * count ? rng.NextElementUniform(lunar) : pickupIndex;
        }
    }
}

namespace RoR2.Artifacts
{
    public static class EnigmaArtifactManager
    {
        public static Xoroshiro128Plus serverInitialEquipmentRng, serverActivationEquipmentRng;

        /// <summary>Both streams follow the run's seed.</summary>
        [SystemInitializer]
        private static void Init() => Run.onRunStartGlobal += run =>
        {
            var generator = new Xoroshiro128Plus(run.seed);
            serverInitialEquipmentRng = new Xoroshiro128Plus(generator.nextUlong);
            serverActivationEquipmentRng = new Xoroshiro128Plus(generator.nextUlong);
        };

        /// <summary>An equipment of the Enigma list: a draw moved along the list by the offset.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static EquipmentIndex GetRandomEquipment(Xoroshiro128Plus rng, int offset)
        {
            List<EquipmentIndex> list = EquipmentCatalog.enigmaEquipmentList;
            return list[(rng.RangeInt(0, list.Count) + offset) % list.Count];
        }

        /// <summary>Using equipment under Enigma swaps it for one drawn from the activation stream,
        /// moved past the one used.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TriggerEnigmaServer(EquipmentSlot equipmentSlot, EquipmentIndex equipmentIndex, in EquipmentLocation location) =>
            equipmentSlot.characterBody.inventory.SetEquipmentIndex(GetRandomEquipment(serverActivationEquipmentRng, (int)equipmentIndex + 1));
    }
}

namespace RoR2.Projectile
{
    /// <summary>The tinker's wave: a monster it reaches gets a random debuff.</summary>
    public class TinkerProjectile : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManageMonster(CharacterBody monster) =>
            monster.AddBuff(BuffCatalog.buffDefs[(int)BuffCatalog.debuffIndiciesRandomEligible[UnityEngine.Random.Range(0, BuffCatalog.debuffIndiciesRandomEligible.Length)]]);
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
