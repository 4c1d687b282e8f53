// Stand-in for the one HarmonyX (BepInEx's Harmony fork) overload the plug-in calls, PatchAll(Type);
// it hands on to Lib.Harmony, which does the patching.
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
