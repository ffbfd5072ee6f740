// Stand-in for one member of the loader's Harmony build: Lib.Harmony has PatchAll() and PatchAll(Assembly),
// the plug-in also patches one class by its type. It hands on to the real Lib.Harmony.
using System;

namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
