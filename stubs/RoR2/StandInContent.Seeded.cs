// Stand-in for the game's content behind the seeded rolls: the chance doll, the sonorous whispers
// drop table, and each master prefab's reference to its own inventory.
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    internal static partial class Content
    {
        private static void RegisterSeeded()
        {
            DLC2Content.Items.ExtraShrineItem = Item("ExtraShrineItem", ItemTier.Tier2, ItemTag.Utility);
            GlobalEventManager.CommonAssets.dtSonorousEchoPath = Def<BasicPickupDropTable>("dtSonorousEchoPath", t =>
            {
                t.tier1Weight = 0.8f;
                t.tier2Weight = 0.2f;
                t.tier3Weight = 0.05f;
            });
            foreach (GameObject master in ContentManager.masterPrefabs)
                master.GetComponent<CharacterMaster>().inventory = master.GetComponent<Inventory>();
        }
    }
}
