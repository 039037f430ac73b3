// Stand-in for the one HarmonyX call that Lib.Harmony lacks: BepInEx ships HarmonyX, whose
// PatchAll(Type) applies the patch attributes of one class. Lib.Harmony does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
