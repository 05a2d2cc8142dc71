// Stand-in for the game's content files: the plain set of items, equipment, buffs, expansions,
// artifacts, survivors, scenes and the assets at the addresses the plug-in loads. Missing art is a
// blank placeholder.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.EntitlementManagement;
using RoR2.ExpansionManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    internal static partial class Content
    {
        private static T Def<T>(string name, Action<T> set = null) where T : ScriptableObject
        {
            T def = ScriptableObject.CreateInstance<T>();
            def.name = name;
            set?.Invoke(def);
            return def;
        }

        private static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags)
        {
            ItemDef item = Def<ItemDef>(name, i =>
            {
                i.tier = i.deprecatedTier = tier;
                i.tags = tags;
                i.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME";
            });
            ContentManager.itemDefs.Add(item);
            return item;
        }

        /// <summary>
        /// Unity's Addressables has no Register method; this stub binds each address to a factory
        /// that builds the asset, where the game loads real assets from its built content.
        /// </summary>
        private static void Asset(string key, Func<object> create) => Addressables.Register(key, create);

        internal static void RegisterAssets()
        {
            RegisterItems();
            RegisterSurvivors();
            RegisterScenes();
            RegisterPrefabs();
            RegisterLazarus();
            RegisterDLC2();
            RegisterDLC3();
            RegisterSeeded();
            RegisterRun();
        }

        private static void RegisterItems()
        {
            RoR2Content.Items.Syringe = Item("Syringe", ItemTier.Tier1, ItemTag.Damage);
            RoR2Content.Items.Hoof = Item("Hoof", ItemTier.Tier1, ItemTag.Utility);
            RoR2Content.Items.Tooth = Item("Tooth", ItemTier.Tier1, ItemTag.Healing);
            RoR2Content.Items.Crowbar = Item("Crowbar", ItemTier.Tier1, ItemTag.Damage);
            RoR2Content.Items.ScrapWhite = Item("ScrapWhite", ItemTier.Tier1, ItemTag.Scrap);
            RoR2Content.Items.PriorityScrapWhite = Item("PriorityScrapWhite", ItemTier.Tier1, ItemTag.PriorityScrap, ItemTag.WorldUnique);
            RoR2Content.Items.Feather = Item("Feather", ItemTier.Tier2, ItemTag.Utility);
            RoR2Content.Items.Infusion = Item("Infusion", ItemTier.Tier2, ItemTag.Healing);
            RoR2Content.Items.Missile = Item("Missile", ItemTier.Tier2, ItemTag.Damage);
            RoR2Content.Items.BonusGoldPackOnKill = Item("BonusGoldPackOnKill", ItemTier.Tier2, ItemTag.Utility);
            RoR2Content.Items.ScrapGreen = Item("ScrapGreen", ItemTier.Tier2, ItemTag.Scrap);
            DLC2Content.Items.ItemDropChanceOnKill = Item("ItemDropChanceOnKill", ItemTier.Tier2, ItemTag.Utility);
            RoR2Content.Items.Behemoth = Item("Behemoth", ItemTier.Tier3, ItemTag.Damage);
            RoR2Content.Items.ExtraLife = Item("ExtraLife", ItemTier.Tier3, ItemTag.Healing);
            RoR2Content.Items.Clover = Item("Clover", ItemTier.Tier3, ItemTag.Utility);
            RoR2Content.Items.ScrapRed = Item("ScrapRed", ItemTier.Tier3, ItemTag.Scrap);
            RoR2Content.Items.Knurl = Item("Knurl", ItemTier.Boss, ItemTag.Healing);
            RoR2Content.Items.LunarTrinket = Item("LunarTrinket", ItemTier.Lunar);
            RoR2Content.Items.CloverVoid = Item("CloverVoid", ItemTier.VoidTier3, ItemTag.Utility);
            DLC3Content.Items.MasterCore = Item("MasterCore", ItemTier.NoTier, ItemTag.WorldUnique);
            DLC4Content.Items.PageDie = Item("PageDie", ItemTier.Tier2, ItemTag.Utility);
            foreach (string name in new[] { "Fruit", "Blackhole", "Recycle" })
                ContentManager.equipmentDefs.Add(Def<EquipmentDef>(name));
            ContentManager.equipmentDefs.Add(Def<EquipmentDef>("Meteor", e => e.isLunar = true));
            RoR2Content.Buffs.Immune = Buff("Immune", false);
            RoR2Content.Buffs.Intangible = Buff("Intangible", false);
            RoR2Content.Buffs.Slow = Buff("Slow", true);
            RoR2Content.Buffs.Weak = Buff("Weak", true);
            RoR2Content.Buffs.Cripple = Buff("Cripple", true);
            RoR2Content.Buffs.Bleeding = Buff("Bleeding", true);
            foreach (string name in new[] { "DLC1", "DLC2", "DLC3" })
            {
                EntitlementDef entitlement = Def<EntitlementDef>("entitlement" + name);
                ContentManager.expansionDefs.Add(Def<ExpansionDef>(name, e =>
                {
                    e.requiredEntitlement = entitlement;
                    e.iconSpriteReference = new AssetReferenceSprite($"RoR2/{name}/Common/texExpansionIcon.png");
                    e.disabledIconSpriteReference = new AssetReferenceSprite($"RoR2/{name}/Common/texExpansionIconDisabled.png");
                }));
                foreach (string icon in new[] { "texExpansionIcon.png", "texExpansionIconDisabled.png" })
                    Asset($"RoR2/{name}/Common/{icon}", () => Sprite.Create(new Texture2D(64, 64) { name = icon }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)));
            }
            foreach (string name in new[] { "Command", "Sacrifice", "Enigma", "Glass" })
                ContentManager.artifactDefs.Add(Def<ArtifactDef>(name, a => a.cachedName = name));
            ContentManager.artifactDefs.Add(Def<ArtifactDef>("Devotion", a =>
            {
                a.cachedName = "Devotion";
                a.requiredExpansion = ContentManager.expansionDefs[0];
            }));
        }

        private static BuffDef Buff(string name, bool isDebuff)
        {
            BuffDef buff = Def<BuffDef>(name, b => b.isDebuff = isDebuff);
            ContentManager.buffDefs.Add(buff);
            return buff;
        }

        /// <summary>Survivors with their bodies: one skill slot per entry, holding that many variants.</summary>
        private static void RegisterSurvivors()
        {
            var survivors = new (string name, string body, string token, int[] variants)[]
            {
                ("Commando", "CommandoBody", "COMMANDO_BODY_NAME", new[] { 2, 2, 1, 2 }),
                ("Huntress", "HuntressBody", "HUNTRESS_BODY_NAME", new[] { 1, 2, 1, 2 }),
                ("Bandit2", "Bandit2Body", "BANDIT2_BODY_NAME", new[] { 2, 2, 2, 2 }),
                ("Toolbot", "ToolbotBody", "TOOLBOT_BODY_NAME", new[] { 2, 1, 1, 1 }),
                ("Engi", "EngiBody", "ENGI_BODY_NAME", new[] { 1, 2, 1, 2 }),
                ("Mage", "MageBody", "MAGE_BODY_NAME", new[] { 2, 2, 2, 2 }),
                ("Merc", "MercBody", "MERC_BODY_NAME", new[] { 1, 2, 2, 2 }),
                ("Treebot", "TreebotBody", "TREEBOT_BODY_NAME", new[] { 1, 2, 1, 2 }),
                ("Loader", "LoaderBody", "LOADER_BODY_NAME", new[] { 1, 1, 2, 1 }),
                ("Croco", "CrocoBody", "CROCO_BODY_NAME", new[] { 2, 2, 2, 2 }),
                ("Captain", "CaptainBody", "CAPTAIN_BODY_NAME", new[] { 2, 1, 2, 1 }),
                ("Railgunner", "RailgunnerBody", "RAILGUNNER_BODY_NAME", new[] { 1, 2, 2, 1 }),
                ("VoidSurvivor", "VoidSurvivorBody", "VOIDSURVIVOR_BODY_NAME", new[] { 1, 1, 2, 2 }),
                ("Seeker", "SeekerBody", "SEEKER_BODY_NAME", new[] { 1, 2, 2, 2 }),
                ("Chef", "ChefBody", "CHEF_BODY_NAME", new[] { 1, 1, 1, 2 }),
                ("FalseSon", "FalseSonBody", "FALSESON_BODY_NAME", new[] { 1, 2, 1, 2 }),
            };
            foreach (var (name, body, token, variants) in survivors)
            {
                GameObject bodyPrefab = Engine.Prefab(body, go =>
                {
                    foreach (int count in variants)
                    {
                        go.AddComponent<GenericSkill>().skillFamily = Def<SkillFamily>(body + "Family", f =>
                            f.variants = Enumerable.Range(0, count).Select(i => new SkillFamily.Variant { skillDef = Def<SkillDef>($"{body}Skill{i}") }).ToArray());
                    }
                }, typeof(CharacterBody), typeof(CharacterMotor));
                ContentManager.bodyPrefabs.Add(bodyPrefab);
                ContentManager.survivorDefs.Add(Def<SurvivorDef>(name, s =>
                {
                    s.cachedName = name;
                    s.displayNameToken = token;
                    s.bodyPrefab = bodyPrefab;
                }));
            }
            ContentManager.masterPrefabs.Add(Engine.Prefab("PlayerMaster", null, typeof(CharacterMaster), typeof(Inventory), typeof(PlayerCharacterMasterController), typeof(Stats.PlayerStatsComponent)));
            ContentManager.masterPrefabs.Add(Engine.Prefab("LemurianMaster", null, typeof(CharacterMaster), typeof(Inventory)));
        }

        /// <summary>Stages one to five, their groups, the hidden realms and the expansions' stages,
        /// each with a blank preview picture.</summary>
        private static void RegisterScenes()
        {
            var scenes = new List<SceneDef>();
            SceneDef Scene(string name, int stageOrder, SceneType type = SceneType.Stage)
            {
                SceneDef scene = Def<SceneDef>(name, s =>
                {
                    s.cachedName = name;
                    s.stageOrder = stageOrder;
                    s.sceneType = type;
                    s.sceneDefIndex = (SceneIndex)scenes.Count;
                    s.previewTexture = new Texture2D(256, 128) { name = "texPreview" + name };
                });
                scenes.Add(scene);
                return scene;
            }
            SceneCollection Group(string name, params SceneDef[] entries)
            {
                SceneCollection group = Def<SceneCollection>(name, g => g._sceneEntries = entries.Select(e => new SceneCollection.SceneEntry { sceneDef = e, weight = 1 }).ToArray());
                Asset($"RoR2/Base/SceneGroups/{name}.asset", () => group);
                return group;
            }
            var stages = new[]
            {
                new[] { Scene("golemplains", 1), Scene("blackbeach", 1), Scene("snowyforest", 1) },
                new[] { Scene("goolake", 2), Scene("foggyswamp", 2), Scene("ancientloft", 2) },
                new[] { Scene("frozenwall", 3), Scene("wispgraveyard", 3), Scene("sulfurpools", 3) },
                new[] { Scene("dampcavesimple", 4), Scene("shipgraveyard", 4), Scene("rootjungle", 4) },
                new[] { Scene("skymeadow", 5) },
            };
            SceneCollection[] groups = stages.Select((s, i) => Group($"sgStage{i + 1}", s)).ToArray();
            SceneCollection[] loopGroups = stages.Select((s, i) => Group($"loopSgStage{i + 1}", s)).ToArray();
            for (int i = 0; i < stages.Length; i++)
                foreach (SceneDef scene in stages[i]) scene.destinationsGroup = groups[(i + 1) % groups.Length];
            SceneDef[] dlc2 = { Scene("lemuriantemple", 2), Scene("habitat", 3), Scene("habitatfall", 3) };
            dlc2[0].destinationsGroup = groups[2];
            dlc2[1].destinationsGroup = dlc2[2].destinationsGroup = groups[3];
            foreach (SceneDef scene in dlc2) Asset($"RoR2/DLC2/{scene.cachedName}/{scene.cachedName}.asset", () => scene);
            foreach (string hidden in new[] { "bazaar", "arena", "goldshores", "mysteryspace", "solusweb", "computationalexchange" })
                Scene(hidden, -1, SceneType.Intermission);
            Scene("moon2", 6);
            SceneCatalog.allSceneDefs = scenes.ToArray();
        }

        /// <summary>The prefabs at the addresses the plug-in loads.</summary>
        private static void RegisterPrefabs()
        {
            Asset("RoR2/Junk_DLC1/LunarWings/DisplayLunarWings.prefab", () => Engine.Prefab("DisplayLunarWings"));
            Asset("RoR2/Junk_DLC1/LunarWings/PickupLunarWings.prefab", () => Engine.Prefab("PickupLunarWings"));
            Asset("RoR2/Junk_DLC1/LunarWings/texLunarWingsIcon.png", () => Sprite.Create(new Texture2D(128, 128), new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f)));
            foreach (string body in new[] { "RoR2/Base/Brother/BrotherBody.prefab", "RoR2/DLC1/AcidLarva/AcidLarvaBody.prefab" })
            {
                Asset(body, () => Engine.Prefab(System.IO.Path.GetFileNameWithoutExtension(body), go =>
                    go.GetComponent<CharacterMotor>().Motor = go.AddComponent<KinematicCharacterController.KinematicCharacterMotor>(), typeof(CharacterBody), typeof(CharacterMotor)));
            }
            Asset("Prefabs/Effects/HippoRezEffect", () => Engine.Prefab("HippoRezEffect", null, typeof(EffectComponent)));
        }
    }
}
