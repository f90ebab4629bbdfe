// The mod loader's stand-in: BepInEx ships its own Harmony build, which has two calls more than the
// served Lib.Harmony: PatchAll of one class, and Patch with a sixth (IL manipulator) argument. Both
// hand on to Lib.Harmony; an IL manipulator is not supported and must be null.
using System;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

        public static MethodInfo Patch(this Harmony harmony, MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator)
        {
            if (ilmanipulator != null) throw new NotSupportedException("IL manipulators are not supported");
            return harmony.Patch(original, prefix, postfix, transpiler, finalizer);
        }
    }
}
