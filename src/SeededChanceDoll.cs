/*
 * Makes the Chance Doll roll on chance shrines draw from a separate random stream for each shrine.
 * When a shrine's Start runs, a hidden component gets its own Xoroshiro128Plus, seeded from the
 * shrine's rng. AddShrineStack is rewritten in two places. It draws a percent threshold from that
 * stream after the failureChance test, and it feeds the threshold, the roll percent and the
 * character master into DLC2.CheckForLuck, whose result takes the place of Util.CheckRoll's. Both
 * hooks are live only while this component is enabled.
 */
using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Mono.Cecil;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using RoRGauntlet.Utilities.Extensions;
using HarmonyLib;

namespace RoRGauntlet
{
    public sealed class SeededChanceDoll : MonoBehaviour
    {
        /// <summary>
        /// Holds the per-shrine stream, and DisallowMultipleComponent limits a shrine object to one
        /// of these.
        /// </summary>
        [DisallowMultipleComponent]
        sealed class ShrineDollRNGProvider : MonoBehaviour
        {
            public Xoroshiro128Plus ChanceDollRNG;
        }

        /// <summary>
        /// Subscribes the two hooks that OnDisable removes, so they follow this component's enabled
        /// state.
        /// </summary>
        void OnEnable()
        {
            On.RoR2.ShrineChanceBehavior.Start += ShrineChanceBehavior_Start;
            IL.RoR2.ShrineChanceBehavior.AddShrineStack += ShrineChanceBehavior_AddShrineStack;
        }

        void OnDisable()
        {
            On.RoR2.ShrineChanceBehavior.Start -= ShrineChanceBehavior_Start;
            IL.RoR2.ShrineChanceBehavior.AddShrineStack -= ShrineChanceBehavior_AddShrineStack;
        }

        static void ShrineChanceBehavior_Start(On.RoR2.ShrineChanceBehavior.orig_Start orig, ShrineChanceBehavior self)
        {
            // The original runs first so that self.rng is set up before it is read. A shrine
            // without an rng gets no provider, and the threshold lookup for it then logs an error.
            orig(self);

            if (self.rng != null)
            {
                // Reading nextUlong advances the shrine's own rng by one value, and the doll
                // stream is seeded from that value.
                self.gameObject.AddComponent<ShrineDollRNGProvider>().ChanceDollRNG = new Xoroshiro128Plus(self.rng.nextUlong);
            }
        }

        static void ShrineChanceBehavior_AddShrineStack(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            // Carries the threshold from the first injection point down to the CheckForLuck call.
            var rollThresholdLocal = PatchExtensions.AddVariable<float>(il);

            if (c.TryFindNext(out var patternCursors, x => x.MatchLdfld<ShrineChanceBehavior>("failureChance"),
                                                      x => x.MatchBleUn(out _)))
            {
                // patternCursors[1] sits on the ble.un, so stepping one past it puts the new code
                // on the fall-through path. The threshold is drawn only when that branch is not
                // taken.
                ILCursor patternLocationCursor = patternCursors[1];
                patternLocationCursor.Index++;
                patternLocationCursor.Emit(OpCodes.Ldarg_0);
                patternLocationCursor.EmitDelegate(getChanceDollRollThreshold);
                patternLocationCursor.Emit(OpCodes.Stloc, rollThresholdLocal);
            }
            else
            {
                Log.Error("Failed to find shrine success hook location");
                return;
            }

            // Scales the normalized float by 100, so 0.37 becomes 37. A shrine with no provider
            // gets positive infinity instead of a random value.
            static float getChanceDollRollThreshold(ShrineChanceBehavior shrineChanceBehavior)
            {
                if (shrineChanceBehavior.TryGetComponent<ShrineDollRNGProvider>(out var provider))
                {
                    return provider.ChanceDollRNG.nextNormalizedFloat * 100f;
                }

                Log.Error($"Shrine ({shrineChanceBehavior.netId}) is missing Chance Doll RNG provider");
                return float.PositiveInfinity;
            }

            // CheckRoll(0f, null) inside the lambda only resolves the MethodInfo and is never
            // called here.
            if (c.TryGotoNext(x => x.MatchCallOrCallvirt(SymbolExtensions.GetMethodInfo(() => Util.CheckRoll(0f, null)))))
            {
                var currentCharacterMasterLocal = PatchExtensions.AddVariable<CharacterMaster>(il);
                var rollPercentLocal = PatchExtensions.AddVariable<float>(il);

                // At the call the stack holds the percent and then the master, so they are stored
                // in reverse of the order they were pushed.
                c.Emit(OpCodes.Stloc, currentCharacterMasterLocal);
                c.Emit(OpCodes.Stloc, rollPercentLocal);

                c.Emit(OpCodes.Ldloc, rollPercentLocal);
                c.Emit(OpCodes.Ldnull); // Pass a null character master to the original CheckRoll call
                c.Index++; // Skip the original CheckRoll call

                c.Emit(OpCodes.Pop); // Discard the original CheckRoll result

                // The value left for the code after the call is now CheckForLuck(percent, master,
                // threshold), not the CheckRoll result.
                c.Emit(OpCodes.Ldloc, rollPercentLocal);
                c.Emit(OpCodes.Ldloc, currentCharacterMasterLocal);
                c.Emit(OpCodes.Ldloc, rollThresholdLocal);
                c.Emit(OpCodes.Call, typeof(DLC2).GetMethod("CheckForLuck"));
            }
            else
            {
                Log.Error("Failed to find chance doll roll hook location");
                return;
            }
        }
    }
}
