/*
 * Makes Recycler results come from an ordered transmutation provider created for each run. At run
 * start the provider is built from a stream derived from the run seed. FireRecycle is rewritten so
 * the pickup set on the spawned controller becomes the provider's next transmutation of that
 * controller's pickup. The treasureRng that FireRecycle reads is swapped for a new
 * Xoroshiro128Plus built from it.
 */
using System.Linq;
using RoR2;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoRGauntlet.Utilities.Extensions;
using UnityEngine;

namespace RoRGauntlet
{
    public sealed class SeededRecycler : MonoBehaviour
    {
        /// <summary>
        /// Replaced at each run start, and it must be set before the patched recycle code runs.
        /// </summary>
        OrderedPickupTransmutationProvider? _recycleProvider;

        void OnEnable()
        {
            RunHooks.OnRunPostStartGlobal += onRunPostStartGlobal;
            IL.RoR2.EquipmentSlot.FireRecycle += EquipmentSlot_FireRecycle;
        }

        void OnDisable()
        {
            RunHooks.OnRunPostStartGlobal -= onRunPostStartGlobal;
            IL.RoR2.EquipmentSlot.FireRecycle -= EquipmentSlot_FireRecycle;
        }

        void onRunPostStartGlobal(Run run)
        {
            // The run seed is XORed with a fixed constant before seeding, and the provider takes
            // its seed from the first value of this stream.
            Xoroshiro128Plus rng = new Xoroshiro128Plus(run.seed ^ 3967594735678467uL);
            _recycleProvider = new OrderedPickupTransmutationProvider(rng.nextUlong);
        }

        void EquipmentSlot_FireRecycle(ILContext il)
        {
            ILCursor c = new ILCursor(il);

            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<GenericPickupController>("set_pickup")))
            {
                Log.Error("Failed to find recycle result override patch location");
                return;
            }

            // At set_pickup the stack holds the controller and then the new pickup. Storing the
            // pickup and duplicating the controller lets the delegate get both while one
            // controller reference stays below for set_pickup.
            var pickupLocal = PatchExtensions.AddVariable<UniquePickup>(il);
            c.Emit(OpCodes.Stloc, pickupLocal);
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldloc, pickupLocal);
            c.EmitDelegate((GenericPickupController pickupController, UniquePickup newPickup) =>
            {
                // With no live controller, the pickup computed by the original code passes through
                // unchanged.
                if (pickupController)
                {
                    // Pull a pickup from the recycling transmutation provider
                    newPickup = pickupController.pickup.WithPickupIndex(_recycleProvider!.GetNextTransmutation(pickupController.pickup.pickupIndex));
                }
                return newPickup;
            });

            // Searches back from the set_pickup site to the read of Run.treasureRng.
            // MoveType.After puts the wrapper right after that field load.
            if (!c.TryGotoPrev(MoveType.After, x => x.MatchLdfld<Run>("treasureRng")))
            {
                Log.Error("Failed to find recycle rng override patch location");
                return;
            }

            // The code after the load uses this new instance instead of the object held in the
            // run's field.
            Xoroshiro128Plus overrideRng(Xoroshiro128Plus original)
            {
                return new Xoroshiro128Plus(original);
            }
            c.EmitDelegate(overrideRng);
        }
    }
}
