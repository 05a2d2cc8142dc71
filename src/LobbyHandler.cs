/*
 * Reshapes the pre-game lobby around the registered race. While enabled, it makes every unlockable
 * count as unlocked, forces run rules from the current loadout, limits the character bar to
 * loadout survivors, and applies loadout skill choices to the local profile. HookCharacterBuild
 * fills iconLoadoutNumbers when the bar is built. Click handlers added in OnCreateSurvivorIcon
 * read it by icon index to set Main.CurrentLoadout, so the bar must be built before its icons are
 * used. Rule overrides and skill selection both fetch the loadout for Main.CurrentLoadout from
 * LoadoutHandler.
 */
using MonoMod.Cil;
using Newtonsoft.Json;
using RoR2;
using RoR2.ExpansionManagement;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using MonoMod.RuntimeDetour;
using RoR2.EntitlementManagement;
using GalmeTor;
using UnityEngine;
using UnityEngine.Events;
using Mono.Cecil.Cil;

namespace RoRGauntlet
{
    public sealed class LobbyHandler : MonoBehaviour
    {
        /// <summary>
        /// Only EnableScrollableLobbyUIMod creates this hook. Without that plugin it stays null,
        /// and the null-conditional calls in OnEnable and OnDisable do nothing.
        /// </summary>
        private MonoMod.RuntimeDetour.ILHook _scrollableLobbyUIHook;

        internal static bool allowArtifacts = false;

        /// <summary>
        /// The loadout number of each survivor icon, in bar order; empty while no race is registered.
        /// </summary>
        private static readonly List<int> iconLoadoutNumbers = new List<int>();

        /// <summary>
        /// Chainloader.PluginInfos is keyed by plugin GUID, so the ScrollableLobbyUI-specific
        /// method is reached only when that plugin is loaded.
        /// </summary>
        private void Start()
        {
            // dynamically hook onto ScrollableLobbyUI if is is present, important step to get full char list
            if (Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.ScrollableLobbyUI"))
                EnableScrollableLobbyUIMod();

            On.RoR2.PreGameController.RecalculateModifierAvailability += (orig, self) =>
            {
                orig(self);
                orig(self);
            };
        }

        // enable core features for the lobby setup
        private void OnEnable()
        {
            // These four overrides report every unlockable as unlocked, report it as held by all
            // users, and say none can be granted during the run.
            On.RoR2.Run.IsUnlockableUnlocked_UnlockableDef += (_, __, ___) => true;
            On.RoR2.Run.CanUnlockableBeGrantedThisRun_UnlockableDef += (_, __, ___) => false;
            On.RoR2.Run.DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef += (_, __, ___) => true;
            On.RoR2.PreGameController.AnyUserHasUnlockable += (_, __) => true;
            On.RoR2.Run.OverrideRuleChoices += OverrideRuleChoices;
            On.RoR2.CharacterSelectBarController.OnCreateSurvivorIcon += OnCreateSurvivorIcon;
            On.RoR2.UI.LoadoutPanelController.Rebuild += LoadoutPanelControllerOnRebuild;
            On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot += OnFromSkillSlot;

            // HookCharacterBuild also serves as the manipulator for the ScrollableLobbyUI hook
            // applied on the next line.
            IL.RoR2.CharacterSelectBarController.Build += HookCharacterBuild;

            _scrollableLobbyUIHook?.Apply();
        }

        // disable everything when the mod is disabled..
        private void OnDisable()
        {
            On.RoR2.Run.OverrideRuleChoices -= OverrideRuleChoices;
            On.RoR2.CharacterSelectBarController.OnCreateSurvivorIcon -= OnCreateSurvivorIcon;
            On.RoR2.UI.LoadoutPanelController.Rebuild -= LoadoutPanelControllerOnRebuild;
            IL.RoR2.CharacterSelectBarController.Build -= HookCharacterBuild;
            On.RoR2.UI.LoadoutPanelController.Row.FromSkillSlot -= OnFromSkillSlot;
            _scrollableLobbyUIHook?.Undo();
        }

        /// <summary>
        /// RowOnAddButton is subscribed only for the duration of the original call. As a result,
        /// only the buttons created while this skill row is built get isWip forced to true.
        /// </summary>
        private static LoadoutPanelController.Row OnFromSkillSlot(
            On.RoR2.UI.LoadoutPanelController.Row.orig_FromSkillSlot orig,
            LoadoutPanelController owner,
            BodyIndex bodyIndex,
            int skillSlotIndex,
            GenericSkill skillSlot)
        {
            void RowOnAddButton(On.RoR2.UI.LoadoutPanelController.Row.orig_AddButton origAddButton,
                LoadoutPanelController.Row self,
                LoadoutPanelController loadoutPanelController,
                Sprite icon,
                string titleToken,
                string bodyToken,
                Color tooltipColor,
                UnityAction callback,
                string unlockableName,
                ViewablesCatalog.Node viewableNode,
                bool isWip,
                int defIndex)
            {
                origAddButton(self, loadoutPanelController, icon, titleToken, bodyToken, tooltipColor, callback, unlockableName, viewableNode, true, defIndex);
            }

            On.RoR2.UI.LoadoutPanelController.Row.AddButton += RowOnAddButton;
            var ret = orig(owner, bodyIndex, skillSlotIndex, skillSlot);
            On.RoR2.UI.LoadoutPanelController.Row.AddButton -= RowOnAddButton;

            return ret;
        }

        private static void LoadoutPanelControllerOnRebuild(
            On.RoR2.UI.LoadoutPanelController.orig_Rebuild orig, LoadoutPanelController self)
        {
            // The original builds the panel first, and the loadout's variants are applied
            // afterward. If GetLoadout returns null, SelectAbilitiesForLoadout throws on
            // loadout.Survivor, and the catch below turns that into a warning.
            orig(self);

            try
            {
                SelectAbilitiesForLoadout(LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value), self.eventSystemLocator.eventSystem?.localUser);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"Failed to set loadout: {e}");
            }
        }

        private static void OverrideRuleChoices(On.RoR2.Run.orig_OverrideRuleChoices orig, Run self,
            RuleChoiceMask mustInclude, RuleChoiceMask mustExclude, ulong runSeed)
        {
            // The original chooses first, and the forced choices below are applied after it. For
            // example, a DifficultySelect of Hard becomes the rule name Difficulty.Hard, while Any
            // forces no difficulty.
            orig(self, mustInclude, mustExclude, runSeed);

            // difficulty
            if (Main.DifficultySelect.Value != "Any")
                self.ForceChoice(mustInclude, mustExclude, $"Difficulty.{Main.DifficultySelect.Value}");

            // disable the PageDie item
            self.ForceChoice(mustInclude, mustExclude, $"Items.{DLC4Content.Items.PageDie.name}.Off");

            // expansions
            var expansions = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value)?.Expansions ?? new List<bool>();
            // Entries are read by position, so entry i applies to expansionDefs[i], and an index
            // past the end counts as false. With three expansions and [true, false], expansion 0
            // is forced on if some user owns it, and expansions 1 and 2 are forced off. A null
            // loadout gives an empty list and turns every expansion off.
            for (int i = 0; i < ExpansionCatalog.expansionDefs.Length; i++)
            {
                var expansionDef = ExpansionCatalog.expansionDefs[i];
                var ruleDef = expansionDef.enabledChoice;
                if (i < expansions.Count && expansions[i])
                {
                    // Without the entitlement the expansion is not forced either way; the case is
                    // only logged.
                    if (EntitlementManager.networkUserEntitlementTracker.AnyUserHasEntitlement(expansionDef.requiredEntitlement))
                        self.ForceChoice(mustInclude, mustExclude, ruleDef);
                    else
                        Log.Warning("Missing entitlement for required expansion.");
                    continue;
                }
                // Disabling needs the enabled choice to reach its RuleDef, so an expansion without
                // one is skipped.
                if (ruleDef == null)
                {
                    Log.Warning("Too many, or invalid expansion choices.");
                    continue;
                }
                // Clearing ruleDef records that a choice was forced, so the error below fires only
                // when the rule offered no choice other than the enabled one.
                foreach (var choice in ruleDef.ruleDef.choices)
                {
                    if (choice == ruleDef) continue;
                    self.ForceChoice(mustInclude, mustExclude, choice);
                    ruleDef = null;
                }
                if (ruleDef != null) Log.Error("Unable to find choice to disable expansion.");
            }

            // artifacts
            var artifacts = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value)?.Artifacts ?? new List<String>();
            // Listed artifacts, matched by cachedName, are forced On, and every other artifact is
            // forced Off, so an empty or missing list turns all artifacts off. A listed artifact
            // whose expansion no user owns is skipped, which leaves it as the original set it.
            foreach (var artifactDef in ArtifactCatalog.artifactDefs)
            {
                if (artifacts.Contains(artifactDef.cachedName))
                {
                    if (artifactDef.requiredExpansion != null &&
                        !EntitlementManager.networkUserEntitlementTracker.AnyUserHasEntitlement(artifactDef.requiredExpansion.requiredEntitlement))
                    {
                        Log.Warning("Missing entitlement for required expansion.");
                        continue;
                    }
                    // Rule names follow Artifacts.<cachedName>, with choices named On and Off.
                    var ruleChoice = RuleCatalog.FindRuleDef($"Artifacts.{artifactDef.cachedName}").FindChoice("On");
                    self.ForceChoice(mustInclude, mustExclude, ruleChoice);
                    continue;
                }
                var ruleChoiceOff = RuleCatalog.FindRuleDef($"Artifacts.{artifactDef.cachedName}").FindChoice("Off");
                self.ForceChoice(mustInclude, mustExclude, ruleChoiceOff);
            }

        }

        private static void HookCharacterBuild(ILContext il)
        {
            try
            {
                var c = new ILCursor(il);
                // Finds the first read of a List<SurvivorDef> Count. If there is none, the method
                // body is left unpatched.
                if (!c.TryGotoNext(
                        MoveType.Before,
                        i => i.MatchCallvirt(typeof(List<SurvivorDef>).GetProperty("Count")?.GetMethod)))
                {
                    // bail out
                    return;
                }
                // Dup copies the list reference so the delegate consumes one copy and the Count
                // call still gets its list. The delegate edits the list in place before Count is
                // read, so the rest of the method works on the filtered list.
                c.Emit(OpCodes.Dup);
                c.EmitDelegate<Action<List<SurvivorDef>>>(survivors =>
                {
                    // Cleared on each build so the indices line up with the icons about to be
                    // created. With no loadouts the list stays empty, and the survivor list is
                    // left as the game built it.
                    iconLoadoutNumbers.Clear();
                    var loadouts = LoadoutHandler.Instance.GetLoadouts();
                    // bail out
                    if (loadouts.Count == 0) return;

                    // Keyed by display token. ToDictionary throws if two survivors share a token,
                    // and that happens while the patched method runs, outside the catch below,
                    // which covers only the IL edit.
                    var lookup = SurvivorCatalog.allSurvivorDefs.ToDictionary(s => s.displayNameToken, s => s);
                    // The bar shows only loadout survivors, in loadout order. A loadout whose
                    // survivor is missing gets no icon, so each icon's loadout number is kept.
                    survivors.Clear();
                    // Example: with loadouts 1, 2 and 3, where loadout 2's survivor is not in the
                    // catalog, the bar gets the survivors of loadouts 1 and 3. iconLoadoutNumbers
                    // becomes [1, 3], so icon index 1 selects loadout 3.
                    foreach (var loadout in loadouts)
                    {
                        var token = GauntletCatalog.GetDisplayTokenFromLexicalName(loadout.Survivor);
                        // guard against missing survivor tokens
                        if (!lookup.TryGetValue(token, out var survivorDef)) continue;

                        survivors.Add(survivorDef);
                        iconLoadoutNumbers.Add(loadout.Id);
                    }
                });
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log(e);
            }
        }

        private static void OnCreateSurvivorIcon(
            On.RoR2.CharacterSelectBarController.orig_OnCreateSurvivorIcon orig, CharacterSelectBarController self, int index,
            SurvivorIconController controller)
        {
            orig(self, index, controller);
            // Each created icon adds its own one-shot listener. On the next survivor pick, it
            // picks its icon again if that icon's loadout number is the current one, then removes
            // itself.
            self.onSurvivorPicked.AddListener(OnSelectIcon);

            if (controller?.hgButton.onClick == null)
                return;

            // index is captured, so the click maps through iconLoadoutNumbers as filled by the
            // last build. For example, with [1, 3], clicking icon 1 sets CurrentLoadout to 3 and
            // applies loadout 3's skills to this bar's local user.
            controller.hgButton.onClick.AddListener(() =>
            {
                // Without a race the bar lists every survivor, and no icon has a loadout.
                if (index >= iconLoadoutNumbers.Count) return;
                Main.CurrentLoadout.Value = iconLoadoutNumbers[index];
                var loadout = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value);
                PreGameController.instance.RecalculateModifierAvailability();

                SelectAbilitiesForLoadout(loadout, self.currentLocalUser);
            });

            return;

            void OnSelectIcon(CharacterSelectBarController.SurvivorPickInfo s)
            {
                if (index < iconLoadoutNumbers.Count && Main.CurrentLoadout.Value == iconLoadoutNumbers[index])
                    self.PickIcon(self.survivorIconControllers.elements[index]);
                self.onSurvivorPicked.RemoveListener(OnSelectIcon);
            }
        }

        private static void SelectAbilitiesForLoadout(GalmeTor.Loadout loadout, LocalUser currentLocalUser)
        {
            // Resolves the body through the survivor whose display token matches. First throws if
            // none matches, and a null loadout throws here on loadout.Survivor.
            string token = GauntletCatalog.GetDisplayTokenFromLexicalName(loadout.Survivor);
            var bodyIndex =
            BodyCatalog.FindBodyIndex(SurvivorCatalog.allSurvivorDefs.First(s => s.displayNameToken == token).bodyPrefab);
            GenericSkill[] bodyPrefabSkillSlots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            if (bodyPrefabSkillSlots == null)
            {
                UnityEngine.Debug.Log("body prefab skill slots are null");
                return;
            }

            // slotIndex walks every skill slot of the body, while loadoutIndex advances only on
            // slots with more than one variant, so loadout.Skills holds entries only for
            // selectable slots. For example, with variant counts [2, 1, 3] and Skills [1, 2], the
            // slots get variants 1, 0 and 2.
            for (int slotIndex = 0, loadoutIndex = 0; slotIndex < bodyPrefabSkillSlots.Length; slotIndex++)
            {
                // don't add in the skill select value (e.g. "full automatic" or "semi-auto") if there are no options
                long skillSelect = bodyPrefabSkillSlots[slotIndex].skillFamily.variants.Length > 1 ? loadout.Skills[loadoutIndex++] : 0;
                currentLocalUser.userProfile.loadout.bodyLoadoutManager
                    .SetSkillVariant(bodyIndex, slotIndex, (uint)skillSelect);
            }

            // Notifies the profile once, after every slot has been set.
            currentLocalUser.userProfile.OnLoadoutChanged();
        }

        /// <summary>
        /// NoInlining keeps the reference to the ScrollableLobbyUI type inside this method, so that
        /// type is resolved only when the method runs. Start calls it only when the plugin is
        /// loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        private void EnableScrollableLobbyUIMod()
        {
            var method = typeof(ScrollableLobbyUI.CharacterSelectBarControllerExtra).GetMethod(
                "GatherSurvivorsInfo",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Reuses HookCharacterBuild, which patches GatherSurvivorsInfo only if that method
            // reads a List<SurvivorDef> Count.
            _scrollableLobbyUIHook = new ILHook(method, HookCharacterBuild);
        }
    }
}
