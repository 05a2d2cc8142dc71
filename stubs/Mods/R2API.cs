// Stand-in for R2API, the mod library the plug-in registers its item and effect with: added
// content reaches the game's catalogs when they are built at load, an item's display rules the
// rule sets of the bodies' models named in them.
using System.Collections.Generic;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace R2API
{
    public class ItemDisplayRuleDict
    {
        public readonly Dictionary<string, ItemDisplayRule[]> rules = new Dictionary<string, ItemDisplayRule[]>();
        public readonly ItemDisplayRule[] defaultRules;

        public ItemDisplayRuleDict(params ItemDisplayRule[] defaultRules) => this.defaultRules = defaultRules;

        public void Add(string bodyPrefabName, params ItemDisplayRule[] itemDisplayRules) => rules[bodyPrefabName] = itemDisplayRules;
    }

    public class CustomItem
    {
        public CustomItem(ItemDef itemDef, ItemDisplayRuleDict itemDisplayRules)
        {
            ItemDef = itemDef;
            ItemDisplayRules = itemDisplayRules;
        }

        public ItemDef ItemDef { get; }
        public ItemDisplayRuleDict ItemDisplayRules { get; }
    }

    public static class ItemAPI
    {
        public static readonly List<CustomItem> items = new List<CustomItem>();

        public static bool Add(CustomItem item)
        {
            items.Add(item);
            ContentManager.itemDefs.Add(item.ItemDef);
            foreach (GameObject body in ContentManager.bodyPrefabs)
            {
                CharacterModel model = body.GetComponentInChildren<CharacterModel>(true);
                if (model && model.itemDisplayRuleSet && (item.ItemDisplayRules.rules.TryGetValue(model.name, out var rules) || (rules = item.ItemDisplayRules.defaultRules).Length > 0))
                    model.itemDisplayRuleSet.SetDisplayRuleGroup(item.ItemDef, new DisplayRuleGroup { rules = rules });
            }
            return true;
        }
    }

    public static class ContentAddition
    {
        /// <summary>Only a prefab the game can use as an effect (it has an EffectComponent) is added.</summary>
        public static bool AddEffect(GameObject effect)
        {
            if (!effect || !effect.GetComponent<EffectComponent>()) return false;
            ContentManager.effectPrefabs.Add(effect);
            return true;
        }
    }
}
