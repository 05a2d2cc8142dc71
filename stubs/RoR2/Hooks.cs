// Stand-in for the hook classes that MonoMod's HookGen generates from the game: one static class
// per hooked type, with orig_/hook_ delegates and an event per hooked method (On), or an event
// taking an IL manipulator (IL). The events hand the hook to HookEndpointManager.
using System;
using System.Linq;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace On
{
    /// <summary>Finds the game method behind a hook event from the event's own accessor: its
    /// class names the type and its name the method; an overload is told apart by the orig
    /// delegate's parameters.</summary>
    internal static class HookGen
    {
        /// <summary>
        /// Unlike HookGen's generated events, which hand HookEndpointManager a method fixed by
        /// token, this stub finds the target by reflection on every add or remove. For
        /// add_IsUnlockableUnlocked_UnlockableDef in On.RoR2.Run, the name after the first '_' is
        /// IsUnlockableUnlocked_UnlockableDef, and it matches the method IsUnlockableUnlocked by
        /// prefix. The orig delegate's parameters are (Run, UnlockableDef); the self parameter is
        /// dropped because the method is an instance one, which leaves (UnlockableDef) to pick the
        /// overload.
        /// </summary>
        private static MethodBase Target(MethodBase accessor, Delegate hook)
        {
            string name = accessor.Name.Substring(accessor.Name.IndexOf('_') + 1);
            string typeName = accessor.DeclaringType.FullName;
            // The game type is looked up only in the assembly that holds this stub, by the hook
            // class's full name minus its first namespace segment: On.RoR2.UI.HUD gives
            // RoR2.UI.HUD, and the nested Row gives RoR2.UI.LoadoutPanelController+Row. A miss
            // throws, because throwOnError is true.
            Type type = typeof(HookGen).Assembly.GetType(typeName.Substring(typeName.IndexOf('.') + 1), true);
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                .Where(m => m.Name == name || name.StartsWith(m.Name + "_")).ToList();
            // If there is no hook delegate, as with the IL events, or the hook's first parameter
            // is not a delegate, the name alone must leave exactly one method, because Single
            // throws when it finds none or several.
            if (!(hook?.GetType().GetMethod("Invoke").GetParameters().FirstOrDefault()?.ParameterType is Type orig) || !typeof(Delegate).IsAssignableFrom(orig))
                return methods.Single();
            Type[] args = orig.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            return methods.First(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(m.IsStatic ? args : args.Skip(1)));
        }

        public static void Add(MethodBase accessor, Delegate hook) => HookEndpointManager.Add(Target(accessor, hook), hook);
        public static void Remove(MethodBase accessor, Delegate hook) => HookEndpointManager.Remove(Target(accessor, hook), hook);
        public static void Modify(MethodBase accessor, ILContext.Manipulator manipulator) => HookEndpointManager.Modify(Target(accessor, null), manipulator);
        public static void Unmodify(MethodBase accessor, ILContext.Manipulator manipulator) => HookEndpointManager.Unmodify(Target(accessor, null), manipulator);
    }
}

namespace On.EntityStates.LunarTeleporter
{
    public static class ActiveToIdle
    {
        public delegate void orig_OnEnter(global::EntityStates.LunarTeleporter.ActiveToIdle self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.LunarTeleporter.ActiveToIdle self);
        public static event hook_OnEnter OnEnter { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class IdleToActive
    {
        public delegate void orig_OnEnter(global::EntityStates.LunarTeleporter.IdleToActive self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.LunarTeleporter.IdleToActive self);
        public static event hook_OnEnter OnEnter { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace On.RoR2
{
    public static class BossGroup
    {
        public delegate void orig_Awake(global::RoR2.BossGroup self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.BossGroup self);
        public static event hook_Awake Awake { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class CharacterSelectBarController
    {
        public delegate void orig_OnCreateSurvivorIcon(global::RoR2.CharacterSelectBarController self, int index, global::RoR2.SurvivorIconController controller);
        public delegate void hook_OnCreateSurvivorIcon(orig_OnCreateSurvivorIcon orig, global::RoR2.CharacterSelectBarController self, int index, global::RoR2.SurvivorIconController controller);
        public static event hook_OnCreateSurvivorIcon OnCreateSurvivorIcon { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ChestBehavior
    {
        public delegate void orig_BaseItemDrop(global::RoR2.ChestBehavior self);
        public delegate void hook_BaseItemDrop(orig_BaseItemDrop orig, global::RoR2.ChestBehavior self);
        public static event hook_BaseItemDrop BaseItemDrop { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class CraftingController
    {
        public delegate bool orig_CanTakePickupAfterUseByIngredientSlots(global::RoR2.CraftingController self, global::RoR2.PickupIndex pickupIndex, global::RoR2.PickupIndex[] consumedIngredients);
        public delegate bool hook_CanTakePickupAfterUseByIngredientSlots(orig_CanTakePickupAfterUseByIngredientSlots orig, global::RoR2.CraftingController self, global::RoR2.PickupIndex pickupIndex, global::RoR2.PickupIndex[] consumedIngredients);
        public static event hook_CanTakePickupAfterUseByIngredientSlots CanTakePickupAfterUseByIngredientSlots { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class DrifterCleanupController
    {
        public delegate void orig_InitRng(global::RoR2.DrifterCleanupController self);
        public delegate void hook_InitRng(orig_InitRng orig, global::RoR2.DrifterCleanupController self);
        public static event hook_InitRng InitRng { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class HalcyoniteShrineInteractable
    {
        public delegate void orig_Start(global::RoR2.HalcyoniteShrineInteractable self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.HalcyoniteShrineInteractable self);
        public static event hook_Start Start { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class Language
    {
        public delegate global::System.Collections.IEnumerator orig_Init();
        public delegate global::System.Collections.IEnumerator hook_Init(orig_Init orig);
        public static event hook_Init Init { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class MoonBatteryMissionController
    {
        public delegate void orig_Awake(global::RoR2.MoonBatteryMissionController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.MoonBatteryMissionController self);
        public static event hook_Awake Awake { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class PreGameController
    {
        public delegate void orig_RecalculateModifierAvailability(global::RoR2.PreGameController self);
        public delegate void hook_RecalculateModifierAvailability(orig_RecalculateModifierAvailability orig, global::RoR2.PreGameController self);
        public static event hook_RecalculateModifierAvailability RecalculateModifierAvailability { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate bool orig_AnyUserHasUnlockable(global::RoR2.UnlockableDef unlockableDef);
        public delegate bool hook_AnyUserHasUnlockable(orig_AnyUserHasUnlockable orig, global::RoR2.UnlockableDef unlockableDef);
        public static event hook_AnyUserHasUnlockable AnyUserHasUnlockable { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class RuleDef
    {
        public delegate global::RoR2.RuleDef orig_FromDifficulty();
        public delegate global::RoR2.RuleDef hook_FromDifficulty(orig_FromDifficulty orig);
        public static event hook_FromDifficulty FromDifficulty { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class Run
    {
        public delegate void orig_Start(global::RoR2.Run self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.Run self);
        public static event hook_Start Start { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_GenerateStageRNG(global::RoR2.Run self);
        public delegate void hook_GenerateStageRNG(orig_GenerateStageRNG orig, global::RoR2.Run self);
        public static event hook_GenerateStageRNG GenerateStageRNG { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_PickNextStageScene(global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public delegate void hook_PickNextStageScene(orig_PickNextStageScene orig, global::RoR2.Run self, global::RoR2.WeightedSelection<global::RoR2.SceneDef> choices);
        public static event hook_PickNextStageScene PickNextStageScene { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_OverrideRuleChoices(global::RoR2.Run self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
        public delegate void hook_OverrideRuleChoices(orig_OverrideRuleChoices orig, global::RoR2.Run self, global::RoR2.RuleChoiceMask mustInclude, global::RoR2.RuleChoiceMask mustExclude, ulong runSeed);
        public static event hook_OverrideRuleChoices OverrideRuleChoices { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate bool orig_IsUnlockableUnlocked_UnlockableDef(global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public delegate bool hook_IsUnlockableUnlocked_UnlockableDef(orig_IsUnlockableUnlocked_UnlockableDef orig, global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public static event hook_IsUnlockableUnlocked_UnlockableDef IsUnlockableUnlocked_UnlockableDef { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate bool orig_CanUnlockableBeGrantedThisRun_UnlockableDef(global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public delegate bool hook_CanUnlockableBeGrantedThisRun_UnlockableDef(orig_CanUnlockableBeGrantedThisRun_UnlockableDef orig, global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public static event hook_CanUnlockableBeGrantedThisRun_UnlockableDef CanUnlockableBeGrantedThisRun_UnlockableDef { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate bool orig_DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef(global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public delegate bool hook_DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef(orig_DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef orig, global::RoR2.Run self, global::RoR2.UnlockableDef unlockableDef);
        public static event hook_DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef DoesEveryoneHaveThisUnlockableUnlocked_UnlockableDef { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_RefreshLunarCombinedDropList(global::RoR2.Run self);
        public delegate void hook_RefreshLunarCombinedDropList(orig_RefreshLunarCombinedDropList orig, global::RoR2.Run self);
        public static event hook_RefreshLunarCombinedDropList RefreshLunarCombinedDropList { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_SetRunStopwatchPaused(global::RoR2.Run self, bool isPaused);
        public delegate void hook_SetRunStopwatchPaused(orig_SetRunStopwatchPaused orig, global::RoR2.Run self, bool isPaused);
        public static event hook_SetRunStopwatchPaused SetRunStopwatchPaused { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class RunReport
    {
        public delegate global::RoR2.RunReport orig_Generate(global::RoR2.Run run, global::RoR2.GameEndingDef gameEnding);
        public delegate global::RoR2.RunReport hook_Generate(orig_Generate orig, global::RoR2.Run run, global::RoR2.GameEndingDef gameEnding);
        public static event hook_Generate Generate { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class SceneExitController
    {
        public delegate void orig_Begin(global::RoR2.SceneExitController self);
        public delegate void hook_Begin(orig_Begin orig, global::RoR2.SceneExitController self);
        public static event hook_Begin Begin { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ShopTerminalBehavior
    {
        public delegate void orig_DropPickup(global::RoR2.ShopTerminalBehavior self);
        public delegate void hook_DropPickup(orig_DropPickup orig, global::RoR2.ShopTerminalBehavior self);
        public static event hook_DropPickup DropPickup { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ShrineChanceBehavior
    {
        public delegate void orig_Start(global::RoR2.ShrineChanceBehavior self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.ShrineChanceBehavior self);
        public static event hook_Start Start { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class SolusFight
    {
        public delegate void orig_TriggerServer(global::RoR2.SolusFight self);
        public delegate void hook_TriggerServer(orig_TriggerServer orig, global::RoR2.SolusFight self);
        public static event hook_TriggerServer TriggerServer { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_TriggerSirensCallPortal(global::RoR2.SolusFight self);
        public delegate void hook_TriggerSirensCallPortal(orig_TriggerSirensCallPortal orig, global::RoR2.SolusFight self);
        public static event hook_TriggerSirensCallPortal TriggerSirensCallPortal { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class Util
    {
        public delegate global::RoR2.ItemIndex orig_RollTemporaryItemFromItemIndex(global::RoR2.ItemIndex itemIndex);
        public delegate global::RoR2.ItemIndex hook_RollTemporaryItemFromItemIndex(orig_RollTemporaryItemFromItemIndex orig, global::RoR2.ItemIndex itemIndex);
        public static event hook_RollTemporaryItemFromItemIndex RollTemporaryItemFromItemIndex { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace On.RoR2.Artifacts
{
    public static class EnigmaArtifactManager
    {
        public delegate global::RoR2.EquipmentIndex orig_GetRandomEquipment(global::RoR2.Xoroshiro128Plus rng, int offset);
        public delegate global::RoR2.EquipmentIndex hook_GetRandomEquipment(orig_GetRandomEquipment orig, global::RoR2.Xoroshiro128Plus rng, int offset);
        public static event hook_GetRandomEquipment GetRandomEquipment { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_TriggerEnigmaServer(global::RoR2.EquipmentSlot equipmentSlot, global::RoR2.EquipmentIndex equipmentIndex, in global::RoR2.EquipmentLocation location);
        public delegate void hook_TriggerEnigmaServer(orig_TriggerEnigmaServer orig, global::RoR2.EquipmentSlot equipmentSlot, global::RoR2.EquipmentIndex equipmentIndex, in global::RoR2.EquipmentLocation location);
        public static event hook_TriggerEnigmaServer TriggerEnigmaServer { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace On.RoR2.Items
{
    public static class RandomlyLunarUtils
    {
        public delegate global::RoR2.UniquePickup orig_CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus(global::RoR2.UniquePickup pickup, global::RoR2.Xoroshiro128Plus rng);
        public delegate global::RoR2.UniquePickup hook_CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus(orig_CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus orig, global::RoR2.UniquePickup pickup, global::RoR2.Xoroshiro128Plus rng);
        public static event hook_CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus CheckForLunarReplacement_UniquePickup_Xoroshiro128Plus { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_CheckForLunarReplacementUniqueArray(global::RoR2.PickupIndex[] pickupIndices, global::RoR2.Xoroshiro128Plus rng);
        public delegate void hook_CheckForLunarReplacementUniqueArray(orig_CheckForLunarReplacementUniqueArray orig, global::RoR2.PickupIndex[] pickupIndices, global::RoR2.Xoroshiro128Plus rng);
        public static event hook_CheckForLunarReplacementUniqueArray CheckForLunarReplacementUniqueArray { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace On.RoR2.UI
{
    public static class HUD
    {
        public delegate void orig_Awake(global::RoR2.UI.HUD self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.HUD self);
        public static event hook_Awake Awake { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_ActivateScoreboard(global::RoR2.UI.HUD self);
        public delegate void hook_ActivateScoreboard(orig_ActivateScoreboard orig, global::RoR2.UI.HUD self);
        public static event hook_ActivateScoreboard ActivateScoreboard { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public delegate void orig_DeactivateScoreboard(global::RoR2.UI.HUD self);
        public delegate void hook_DeactivateScoreboard(orig_DeactivateScoreboard orig, global::RoR2.UI.HUD self);
        public static event hook_DeactivateScoreboard DeactivateScoreboard { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        public static event hook_Rebuild Rebuild { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        public static class Row
        {
            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkillSlot(global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkillSlot(orig_FromSkillSlot orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            public static event hook_FromSkillSlot FromSkillSlot { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
            public delegate void orig_AddButton(global::RoR2.UI.LoadoutPanelController.Row self, global::RoR2.UI.LoadoutPanelController owner, global::UnityEngine.Sprite icon, string titleToken, string bodyToken, global::UnityEngine.Color tooltipColor, global::UnityEngine.Events.UnityAction callback, string unlockableName, global::RoR2.ViewablesCatalog.Node viewableNode, bool isWip, int defIndex);
            public delegate void hook_AddButton(orig_AddButton orig, global::RoR2.UI.LoadoutPanelController.Row self, global::RoR2.UI.LoadoutPanelController owner, global::UnityEngine.Sprite icon, string titleToken, string bodyToken, global::UnityEngine.Color tooltipColor, global::UnityEngine.Events.UnityAction callback, string unlockableName, global::RoR2.ViewablesCatalog.Node viewableNode, bool isWip, int defIndex);
            public static event hook_AddButton AddButton { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
        }
    }
    public static class PauseScreenController
    {
        public delegate void orig_Awake(global::RoR2.UI.PauseScreenController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.PauseScreenController self);
        public static event hook_Awake Awake { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class RunTimerUIController
    {
        public delegate void orig_Update(global::RoR2.UI.RunTimerUIController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.UI.RunTimerUIController self);
        public static event hook_Update Update { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace On.RoR2.UI.MainMenu
{
    public static class BaseMainMenuScreen
    {
        public delegate void orig_OnEnter(global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::RoR2.UI.MainMenu.BaseMainMenuScreen self, global::RoR2.UI.MainMenu.MainMenuController mainMenuController);
        public static event hook_OnEnter OnEnter { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
    public static class MainMenuController
    {
        public delegate void orig_Start(global::RoR2.UI.MainMenu.MainMenuController self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.UI.MainMenu.MainMenuController self);
        public static event hook_Start Start { add => HookGen.Add(MethodBase.GetCurrentMethod(), value); remove => HookGen.Remove(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace IL.EntityStates.Drifter
{
    public static class Salvage
    {
        public static event ILContext.Manipulator OnEnter { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace IL.EntityStates.Drone.DroneJunk
{
    public static class Surprise
    {
        public static event ILContext.Manipulator DropTempItemServer { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace IL.RoR2
{
    public static class AccessCodesMissionController
    {
        public static event ILContext.Manipulator OnStartServer { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class BossGroup
    {
        public static event ILContext.Manipulator DropRewards { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class CharacterMaster
    {
        public static event ILContext.Manipulator TryCloverVoidUpgrades { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class CharacterModel
    {
        public static event ILContext.Manipulator InstantiateDisplayRuleGroup { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class CharacterSelectBarController
    {
        public static event ILContext.Manipulator Build { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ChestBehavior
    {
        public static event ILContext.Manipulator Start { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class EquipmentSlot
    {
        public static event ILContext.Manipulator FireRecycle { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class GlobalEventManager
    {
        public static event ILContext.Manipulator OnCharacterDeath { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class HalcyoniteShrineInteractable
    {
        public static event ILContext.Manipulator DrainConditionMet { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
        public static event ILContext.Manipulator DropRewards { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class MultiShopController
    {
        public static event ILContext.Manipulator Awake { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class OptionChestBehavior
    {
        public static event ILContext.Manipulator Start { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class PickupDistributorBehavior
    {
        public static event ILContext.Manipulator RerollPickup { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class PickupPickerController
    {
        public static event ILContext.Manipulator GenerateOptionsFromDropTablePlusForcedStorm { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
        public static event ILContext.Manipulator RerollCurrentOptions { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class PurchaseInteraction
    {
        public static event ILContext.Manipulator Awake { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
        public static event ILContext.Manipulator OnInteractionBegin { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class Run
    {
        public static event ILContext.Manipulator AdvanceStage { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ShopTerminalBehavior
    {
        public static event ILContext.Manipulator RerollPickup { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
        public static event ILContext.Manipulator Start { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class ShrineChanceBehavior
    {
        public static event ILContext.Manipulator AddShrineStack { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class Stage
    {
        public static event ILContext.Manipulator Update { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
    public static class TeleporterInteraction
    {
        public static event ILContext.Manipulator Start { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
}

namespace IL.RoR2.Projectile
{
    public static class TinkerProjectile
    {
        public static event ILContext.Manipulator ManageMonster { add => On.HookGen.Modify(MethodBase.GetCurrentMethod(), value); remove => On.HookGen.Unmodify(MethodBase.GetCurrentMethod(), value); }
    }
}
