// Stand-in for the second expansion's content: the sale star, the colossus portal and its spawn
// card, and the halcyon shrine whose portal spawner opens a portal once the shrine is drained.
using UnityEngine;

namespace RoR2
{
    internal static partial class Content
    {
        private static void RegisterDLC2()
        {
            DLC2Content.Items.LowerPricedChests = Item("LowerPricedChests", ItemTier.Tier2, ItemTag.Utility);
            // The colossus portal takes the alternate path, to a stage of its own choosing.
            GameObject colossus = null;
            GameObject Colossus() => colossus ??= Engine.Prefab("PortalColossus", go =>
            {
                var exit = go.GetComponent<SceneExitController>();
                exit.useRunNextStageScene = false;
                exit.isAlternatePath = true;
                exit.destinationScene = SceneCatalog.GetSceneDefFromSceneName("habitat");
            }, typeof(SceneExitController));
            Asset("RoR2/DLC2/PortalColossus.prefab", Colossus);
            Asset("RoR2/DLC2/iscColossusPortal.asset", () => Def<InteractableSpawnCard>("iscColossusPortal", c => c.prefab = Colossus()));
            // A drained shrine opens the meridian portal, but not on the first and last stages.
            Asset("RoR2/DLC2/ShrineHalcyonite.prefab", () => Engine.Prefab("ShrineHalcyonite", go =>
            {
                foreach (string indicator in new[] { "MeridianPortalIndicator", "StormPortalIndicator" })
                {
                    var child = new GameObject(indicator);
                    child.transform.SetParent(go.transform);
                    child.SetActive(false);
                }
                var spawner = go.GetComponent<PortalSpawner>();
                spawner.spawnMessageToken = "PORTAL_MERIDIAN_OPEN";
                spawner.spawnPreviewMessageToken = "PORTAL_MERIDIAN_WILL_OPEN";
                spawner.previewChildName = "MeridianPortalIndicator";
                spawner.portalSpawnCard = Def<InteractableSpawnCard>("iscMeridianPortal", c => c.prefab = Engine.Prefab("PortalMeridian", null, typeof(SceneExitController)));
                spawner.invalidStages = new[] { "golemplains", "blackbeach", "snowyforest", "skymeadow" };
            }, typeof(HalcyoniteShrineInteractable), typeof(PortalSpawner)));
        }
    }
}
