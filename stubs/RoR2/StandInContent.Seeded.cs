// Stand-in for the game's content behind the seeded rolls: the chance doll and the sonorous whispers
// drop table.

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
        }
    }
}
