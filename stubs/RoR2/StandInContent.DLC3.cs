// Stand-in for the third expansion's content: the Solus path's prefabs, the access codes group, the
// tinker's wave, the interactables the tinker rerolls, the Master Core recipe and the solus web's
// own objects.
using System.Linq;
using HG;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    internal static partial class Content
    {
        private static void RegisterDLC3()
        {
            const string portal = "RoR2/DLC3/HardwareProgPortal.prefab";
            Asset(portal, () => Engine.Prefab("HardwareProgPortal"));
            Asset("RoR2/DLC3/EyePortal/EyePortal.prefab", () => Engine.Prefab("EyePortal", null, typeof(GenericInteraction)));
            Asset("RoR2/DLC3/SolusHeart/SolusHeartBody_Offering.prefab", () => Engine.Prefab("SolusHeartBody_Offering", null, typeof(CharacterBody)));
            // The mission's object and the nodes that hold its codes, each spawned on its own.
            Asset("RoR2/DLC3/AccessCodesNode/GROUP_ Access Codes.prefab", () => Engine.Prefab("GROUP_ Access Codes", group =>
            {
                new GameObject("AccessCodesMissionController", typeof(NetworkIdentity), typeof(AccessCodesMissionController)).transform.SetParent(group.transform, false);
                for (int i = 1; i <= 3; i++)
                    new GameObject("AccessCodesNode" + i, typeof(NetworkIdentity), typeof(PointOfInterest.PointOfInterest)).transform.SetParent(group.transform, false);
            }));
            ContentManager.projectilePrefabs.Add(Engine.Prefab("TinkerWave", null, typeof(TinkerProjectile)));

            BasicPickupDropTable dtTier1Item = Def<BasicPickupDropTable>("dtTier1Item", t => t.tier1Weight = 1);
            ArrayUtils.ArrayAppend(ref ContentManager.networkedObjectPrefabs, Engine.Prefab("ShopTerminal",
                go => go.GetComponent<ShopTerminalBehavior>().dropTable = dtTier1Item, typeof(ShopTerminalBehavior), typeof(TinkerableObjectAttributes)));
            ArrayUtils.ArrayAppend(ref ContentManager.networkedObjectPrefabs, Engine.Prefab("PickupDistributor",
                go => go.GetComponent<PickupDistributorBehavior>().dropTable = dtTier1Item, typeof(PickupDistributorBehavior), typeof(TinkerableObjectAttributes)));
            CraftableCatalog.recipes.Add((DLC3Content.Items.MasterCore, new[] { RoR2Content.Items.Knurl, RoR2Content.Items.Clover }));

            GameObject voidPortal = Engine.Prefab("PortalVoid");
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name != "solusweb") return;
                var mission = new GameObject("SolusWebMission", typeof(SolusWebMissionController), typeof(BossGroup)).GetComponent<SolusWebMissionController>();
                mission.PortalPrefab = Addressables.LoadAssetAsync<GameObject>(portal).WaitForCompletion();
                mission.VoidPrefab = voidPortal;
                new GameObject("SolusFight", typeof(CombatDirector), typeof(SolusFight)).GetComponent<SolusFight>().requiredExpansion = ContentManager.expansionDefs.First(e => e.name == "DLC3");
            };
        }
    }
}
