// Stand-in for the HarmonyX additions that BepInEx ships on top of Harmony's API (CreateAndPatchAll,
// UnpatchSelf); the patching itself is Lib.Harmony's.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        extension(Harmony harmony)
        {
            public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
            {
                var instance = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
                instance.CreateClassProcessor(type).Patch();
                return instance;
            }

            public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        }
    }
}
