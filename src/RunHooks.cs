using System.Collections;
using RoR2;
using UnityEngine;

namespace RoRGauntlet
{
    internal static class RunHooks
    {
        public delegate void RunDelegate(Run run);

        public static event RunDelegate OnRunPostStartGlobal;

        [SystemInitializer]
        static void Init()
        {
            Run.onRunStartGlobal += onRunStartGlobal;
        }

        static void onRunStartGlobal(Run run)
        {
            // The coroutine is bound to the run, so it stops if the run is destroyed before the
            // next frame.
            run.StartCoroutine(waitThenInvokePostRunStartEvent());
        }

        static IEnumerator waitThenInvokePostRunStartEvent()
        {
            // Wait for a frame to hoist this logic above other Run.onRunStartGlobal subscribers following
            // Ensures environment controller fields (like grassModelSelector and treeModelSelector) have been set
            yield return null;

            // Run.instance is read after the wait rather than the run captured at start.
            OnRunPostStartGlobal?.Invoke(Run.instance);
        }
    }
}
