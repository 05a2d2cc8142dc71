/*
 * Defines a hidden custom item that reuses the game's lunar wings model and icon, and registers it
 * with per-body display rules through R2API's ItemAPI. The wings assets are loaded synchronously
 * when the class is first used. Initialize fills the ItemDef and builds display rules that all
 * point at the wings display prefab. It then patches CharacterModel.InstantiateDisplayRuleGroup so
 * that a null followerPrefabAddress is sent to the method's existing failure branch instead of
 * having RuntimeKeyIsValid called on it.
 */
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using System;
using BepInEx;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using R2API;
using Newtonsoft.Json;
namespace RoRGauntlet {
    public sealed class LazarusWings {
        /// <summary>
        /// WaitForCompletion blocks until each asset has loaded, so these static fields are already
        /// filled during type initialization, before Initialize reads them.
        /// </summary>
        internal static GameObject lunarWingsDisplayPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Junk_DLC1/LunarWings/DisplayLunarWings.prefab").WaitForCompletion();
        internal static GameObject lunarWingsPickupPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/Junk_DLC1/LunarWings/PickupLunarWings.prefab").WaitForCompletion();
        internal static Sprite lunarWingsIcon = Addressables.LoadAssetAsync<Sprite>("RoR2/Junk_DLC1/LunarWings/texLunarWingsIcon.png").WaitForCompletion();

        /// <summary>
        /// Created at type initialization and filled in by Initialize; this same instance is later
        /// passed to ItemAPI.Add.
        /// </summary>
        internal static ItemDef lazarusWingsItemDef = ScriptableObject.CreateInstance<ItemDef>();
        private const string LAZARUSWINGS_NAME = "Lazarus Wings";
        /// <summary>
        /// These strings are assigned directly to the token fields below, so the text itself serves
        /// as the token.
        /// </summary>
        private const string LAZARUSWINGS_PICKUP = "Adds a <style=cIsUtility>5 minute</style> time penalty to the run timer <style=cStack>(+5 minutes per stack)</style>";
        private const string LAZARUSWINGS_DESC = "Adds a <style=cIsUtility>5 minute</style> time penalty to the run timer <style=cStack>(+5 minutes per stack)</style>";
        private const string LAZARUSWINGS_LORE = "The resurrection is a never-ending cycle, one of ongoing torment and despair. \n" +
                             "Life and death are intertwined in a continuous loop, like two sides of a single blade. We are all given a chance at life, but at what cost? \n" +
                             "We are cast away from the living, and into the darkness, our souls forever wandering, searching for an escape from the deathly embrace. \n" +
                             "We are doomed to eternal suffering, unless we can learn to accept the resurrection, and overcome our fear of the unknown.";       
        /// <summary>
        /// Reads the static asset fields, so it runs after they have loaded. Each call modifies the
        /// same ItemDef and display prefab again and subscribes another IL hook.
        /// </summary>
        public static void Initialize() {           
            #region ItemDef
            lazarusWingsItemDef.name = "LazarusWings";
            // NoTier is set for both the tier and the deprecated tier, which keeps the item out of
            // the tiered drop lists.
            lazarusWingsItemDef.tier = ItemTier.NoTier;
            lazarusWingsItemDef.deprecatedTier = ItemTier.NoTier;                                  
            lazarusWingsItemDef.pickupModelPrefab = lunarWingsPickupPrefab;
            lazarusWingsItemDef.pickupIconSprite = lunarWingsIcon;
            lazarusWingsItemDef.canRemove = false;
            lazarusWingsItemDef.nameToken = LAZARUSWINGS_NAME;
            lazarusWingsItemDef.pickupToken = LAZARUSWINGS_PICKUP;
            lazarusWingsItemDef.descriptionToken = LAZARUSWINGS_DESC;
            lazarusWingsItemDef.loreToken = LAZARUSWINGS_LORE;
            #endregion
            // Changes the loaded asset itself, so every use of this prefab for the rest of the
            // session carries the component, and each call adds another one.
            lunarWingsDisplayPrefab.AddComponent<ItemDisplay>();
            // There are no default rules, so a body whose model name is not added below gets no
            // wings display.
            var displayRules = new ItemDisplayRuleDict(Array.Empty<ItemDisplayRule>());
            // Keys are model names. Every rule uses the same display prefab, and all but the
            // Treebot rule attach it to the Chest child with a negative z offset.
            displayRules.Add("mdlCommandoDualies", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.00015f, 0.35673f, -0.13908f),
                    localAngles = new Vector3(29.83448f, 2.96739f, 1.53991f),
                    localScale = new Vector3(0.66405f, 0.66405f, 0.66405f)
                }
            });
            displayRules.Add("mdlHuntress", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.03159f, 0.12506f, -0.11253f),
                    localAngles = new Vector3(2.02883f, 320.887f, 2.59241f),
                    localScale = new Vector3(0.67117f, 0.67117f, 0.67117f)
                }
            });
            displayRules.Add("mdlBandit2", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.0186f, 0.19022f, -0.17056f),
                    localAngles = new Vector3(21.46973f, 4.22358f, 350.7856f),
                    localScale = new Vector3(0.63697f, 0.63697f, 0.63697f)
                }
            });
            // Toolbot uses a scale above seven, as Croco does, while most of the other bodies use
            // a scale below one.
            displayRules.Add("mdlToolbot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.26714f, 1.0237f, -1.86616f),
                    localAngles = new Vector3(19.8663f, 356.4091f, 358.1597f),
                    localScale = new Vector3(7.19914f, 7.19914f, 7.19914f)
                }
            });
            displayRules.Add("mdlEngi", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00569f, 0.08394f, -0.2341f),
                    localAngles = new Vector3(354.0963f, 358.2862f, 358.6038f),
                    localScale = new Vector3(0.79185f, 0.79185f, 0.79185f)
                }
            });
            displayRules.Add("mdlMage", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00942f, 0.03686f, -0.27844f),
                    localAngles = new Vector3(0.14453f, 355.3709f, 1.70079f),
                    localScale = new Vector3(0.74458f, 0.74458f, 0.74458f)
                }
            });
            displayRules.Add("mdlMerc", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00667f, 0.12215f, -0.21273f),
                    localAngles = new Vector3(12.88405f, 355.9306f, 357.45f),
                    localScale = new Vector3(0.76865f, 0.76865f, 0.76865f)
                }
            });
            // Treebot is the one rule attached to HeadBase instead of Chest. It sits below that
            // child and is rotated close to 180 degrees on two axes.
            displayRules.Add("mdlTreebot", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "HeadBase",
                    localPos = new Vector3(0.02836f, -1.29261f, 0.70876f),
                    localAngles = new Vector3(9.15137f, 176.2903f, 182.9521f),
                    localScale = new Vector3(1.60994f, 1.60994f, 1.60994f)
                }
            });
            displayRules.Add("mdlLoader", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.00592f, 0.18198f, -0.26041f),
                    localAngles = new Vector3(3.79341f, 3.28101f, 0.27247f),
                    localScale = new Vector3(0.85237f, 0.85237f, 0.85237f)
                }
            });
            // Croco is the one Chest rule with a positive z offset, and it is turned about 177
            // degrees around y.
            displayRules.Add("mdlCroco", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.02597f, 0.34623f, 3.17591f),
                    localAngles = new Vector3(335.5031f, 177.2755f, 3.44059f),
                    localScale = new Vector3(7.35741f, 7.35741f, 7.35741f)
                }
            });
            displayRules.Add("mdlCaptain", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.01571f, 0.24481f, -0.16307f),
                    localAngles = new Vector3(18.78144f, 7.25192f, 1.65195f),
                    localScale = new Vector3(0.89055f, 0.89055f, 0.89055f)
                }
            });
            displayRules.Add("mdlRailGunner", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(-0.0457f, -0.12092f, -0.27414f),
                    localAngles = new Vector3(353.748f, 10.2935f, 349.5002f),
                    localScale = new Vector3(0.74962f, 0.74962f, 0.74962f)
                }
            });
            displayRules.Add("mdlVoidSurvivor", new ItemDisplayRule[]
            {
                new ItemDisplayRule
                {
                    followerPrefab = lunarWingsDisplayPrefab,
                    childName = "Chest",
                    localPos = new Vector3(0.02643f, 0.0461f, -0.17402f),
                    localAngles = new Vector3(353.6433f, 5.13739f, 6.10527f),
                    localScale = new Vector3(0.87425f, 0.87425f, 0.87425f)
                }
            });

            // Every ItemDef field and display rule is set before this point, because ItemAPI
            // receives this instance and this rule dictionary.
            ItemAPI.Add(new CustomItem(lazarusWingsItemDef, displayRules));
            
            
            // The manipulator edits the method body when the hook is applied, not on each display
            // instantiation.
            IL.RoR2.CharacterModel.InstantiateDisplayRuleGroup += (context) =>
            {
                var c = new ILCursor(context);
                ILLabel failed = null;
                // Matches three steps: the load of followerPrefabAddress, the RuntimeKeyIsValid
                // call on it, and the branch taken when that call returns false, whose label is
                // captured as failed. If this sequence is not found, the method is left unchanged.
                if (c.TryGotoNext(MoveType.Before, i => i.MatchLdfld<ItemDisplayRule>("followerPrefabAddress"),
                    i => i.MatchCallOrCallvirt<UnityEngine.AddressableAssets.AssetReference>("RuntimeKeyIsValid"),
                    i => i.MatchBrfalse(out failed)))
                {
                    // Steps past the field load, so the new instructions sit between the loaded
                    // reference and the RuntimeKeyIsValid call.
                    c.Index++;
                    // Copies the reference: one copy is tested by the branch, and the other stays
                    // on the stack for the call.
                    c.Emit(OpCodes.Dup);
                    // c.Next is still the RuntimeKeyIsValid call, so a non-null reference jumps
                    // straight to it with its remaining copy on the stack.
                    var jumpTarget = c.Next;
                    c.Emit(OpCodes.Brtrue, jumpTarget);
                    // Only a null reference reaches this point. The leftover copy is popped to
                    // keep the stack balanced, and control goes to the label an invalid key would
                    // reach. Rules like the ones above, which set only followerPrefab, take this
                    // path.
                    c.Emit(OpCodes.Pop);
                    c.Emit(OpCodes.Br, failed);
                }
            };
        }
    }
}
