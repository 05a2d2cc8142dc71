// Stand-in for the game's entity states: only the states the plug-in hooks.
using System;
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
    public class Salvage : EntityState
    {
        public override void OnEnter() => throw new NotImplementedException();
    }
}

namespace EntityStates.Drone.DroneJunk
{
    public class Surprise : EntityState
    {
        public Xoroshiro128Plus rng;

        public void DropTempItemServer() => throw new NotImplementedException();
    }
}
