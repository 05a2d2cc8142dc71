// Stand-in for MonoMod's IDetour and ILHook: one IL manipulator on one method, applied and undone
// through the HookEndpointManager stand-in.
using System;
using System.Reflection;
using MonoMod.Cil;
using MonoMod.RuntimeDetour.HookGen;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// Hooks one manipulator onto one method when built, and a repeated Apply or Undo does nothing.
    /// </summary>
    public interface IDetour : IDisposable
    {
        void Apply();
        void Undo();
    }

    public class ILHook : IDetour
    {
        readonly MethodBase method;
        readonly ILContext.Manipulator manipulator;
        bool applied;

        public ILHook(MethodBase from, ILContext.Manipulator manipulator)
        {
            method = from;
            this.manipulator = manipulator;
            Apply();
        }

        public void Apply()
        {
            if (applied)
                return;
            HookEndpointManager.Modify(method, manipulator);
            applied = true;
        }

        public void Undo()
        {
            if (!applied)
                return;
            applied = false;
            HookEndpointManager.Unmodify(method, manipulator);
        }

        public void Dispose() => Undo();
    }
}
