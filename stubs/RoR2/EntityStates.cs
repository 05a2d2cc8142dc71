// Stand-in for the game's entity states: only the states the plug-in hooks.
using System;
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public struct SerializableEntityStateType
    {
        public Type stateType;

        public SerializableEntityStateType(Type stateType) => this.stateType = stateType;
    }

    public class EntityState
    {
        public GameObject gameObject;

        public virtual void OnEnter()
        {
        }
    }
}

namespace EntityStates.LunarTeleporter
{
    /// <summary>The primordial teleporter's states: it goes idle after use and active again later.</summary>
    public class LunarTeleporterBaseState : EntityState
    {
        public TeleporterInteraction teleporterInteraction;
        public float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            teleporterInteraction = gameObject.GetComponent<TeleporterInteraction>();
        }
    }

    public class ActiveToIdle : LunarTeleporterBaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 2f;
        }
    }

    public class IdleToActive : LunarTeleporterBaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            duration = 2f;
        }
    }
}

namespace EntityStates.Drifter
{
    /// <summary>The drifter salvages: it finds items, drawn from the run's treasure stream.</summary>
    public class Salvage : EntityState
    {
        private const int itemCount = 2;

        public override void OnEnter()
        {
            base.OnEnter();
            Xoroshiro128Plus rng = Run.instance.treasureRng;
            for (int i = 0; i < itemCount; i++)
                PickupDropletController.CreatePickupDroplet(new UniquePickup(rng.NextElementUniform(Run.instance.availableTier1DropList)), gameObject.transform.position, Vector3.up * 20f);
        }
    }
}

namespace EntityStates.Drone.DroneJunk
{
    /// <summary>The junk drone's surprise: it drops an item drawn with its own stream.</summary>
    public class Surprise : EntityState
    {
        public Xoroshiro128Plus rng;

        public override void OnEnter()
        {
            base.OnEnter();
            rng = new Xoroshiro128Plus(Run.instance.treasureRng.nextUlong);
            DropTempItemServer();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropTempItemServer() =>
            PickupDropletController.CreatePickupDroplet(new UniquePickup(rng.NextElementUniform(Run.instance.availableTier1DropList)), gameObject.transform.position, Vector3.up * 20f);
    }
}
