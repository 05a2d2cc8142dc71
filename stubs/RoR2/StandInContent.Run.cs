// Stand-in for the game's content of the run and its stages: the objects a scene holds when it
// loads (the bazaar's shop), the money pack Ghor's Tome drops and Eulogy Zero.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    internal static partial class Content
    {
        /// <summary>By scene name, the objects Stage.Load places in the scene.</summary>
        internal static readonly Dictionary<string, GameObject[]> sceneObjects = new Dictionary<string, GameObject[]>();

        private static void RegisterRun()
        {
            RoR2Content.Items.RandomlyLunar = Item("RandomlyLunar", ItemTier.Lunar);
            Asset("Prefabs/NetworkedObjects/BonusMoneyPack", () => Engine.Prefab("BonusMoneyPack"));
            // The bazaar's lunar shop: terminals offering lunar items, the table they stand on, the
            // recycler that rerolls them and the seer stations that pick the next stage.
            var lunarItems = ScriptableObject.CreateInstance<BasicPickupDropTable>();
            lunarItems.lunarWeight = 1;
            var objects = new List<GameObject>();
            for (int i = 0; i < 5; i++)
                objects.Add(Engine.Prefab(i == 0 ? "LunarShopTerminal" : $"LunarShopTerminal ({i})", go => go.GetComponent<ShopTerminalBehavior>().dropTable = lunarItems, typeof(PurchaseInteraction), typeof(ShopTerminalBehavior)));
            objects.Add(Engine.Prefab("LunarTable"));
            objects.Add(Engine.Prefab("LunarRecycler", null, typeof(PurchaseInteraction)));
            objects.Add(Engine.Prefab("SeerStation", null, typeof(PurchaseInteraction)));
            objects.Add(Engine.Prefab("SeerStation (1)", null, typeof(PurchaseInteraction)));
            sceneObjects["bazaar"] = objects.ToArray();
        }
    }
}
