/*
 * Config-gated guard against looping through the lunar teleporter, active only while the Gauntlet
 * object that Main toggles is enabled. It relocks a lunar teleporter each time it returns to idle,
 * unlocks it when it turns active, and rewrites TeleporterInteraction.Start so a teleporter whose
 * name starts with "LunarTeleporter" does not ask for the shop portal.
 */
using BepInEx.Configuration;
using EntityStates.LunarTeleporter;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using System.Reflection;
using UnityEngine;

namespace RoRGauntlet
{
    public sealed class Loop : MonoBehaviour
    {
        private ConfigEntry<bool> entry;

        private void Awake()
        {
            entry = Main.instance.Config.Bind("Run", "Loop Protection", true, "Keep the player from accidentally looping. Still allowed via Newt/Reliquary.");
        }


        private void OnEnable()
        {
            On.EntityStates.LunarTeleporter.ActiveToIdle.OnEnter += LockInteraction;
            On.EntityStates.LunarTeleporter.IdleToActive.OnEnter += UnlockInteraction;

            IL.RoR2.TeleporterInteraction.Start += NoBlueOrb;
        }

        private void OnDisable()
        {
            On.EntityStates.LunarTeleporter.ActiveToIdle.OnEnter -= LockInteraction;
            On.EntityStates.LunarTeleporter.IdleToActive.OnEnter -= UnlockInteraction;

            IL.RoR2.TeleporterInteraction.Start -= NoBlueOrb;
        }

        private void LockInteraction(On.EntityStates.LunarTeleporter.ActiveToIdle.orig_OnEnter orig, ActiveToIdle self)
        {
            orig(self);
            // The |= means a teleporter that is already locked stays locked when the option is
            // off.
            self.teleporterInteraction.locked |= entry.Value;
        }

        private static void UnlockInteraction(On.EntityStates.LunarTeleporter.IdleToActive.orig_OnEnter orig, IdleToActive self)
        {
            orig(self);
            self.teleporterInteraction.locked = false;
        }

        private void NoBlueOrb(ILContext context)
        {
            MethodInfo method = typeof(TeleporterInteraction).GetProperty("shouldAttemptToSpawnShopPortal").SetMethod;

            ILCursor cursor = new ILCursor(context);
            cursor.GotoNext(i => i.MatchCallOrCallvirt(method));
            cursor.Emit(OpCodes.Ldarg_0);
            // The setter's argument is already on the stack; Ldarg_0 pushes the teleporter, and
            // the delegate takes both and leaves one bool for the setter. E.g. portal true, option
            // on and name "LunarTeleporter(Clone)" give false; any other name keeps true.
            cursor.EmitDelegate<System.Func<bool, TeleporterInteraction, bool>>((portal, teleporter) => !portal || !entry.Value || !teleporter.name.StartsWith("LunarTeleporter") ? portal : false);
        }
    }
}
