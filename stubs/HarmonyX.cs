/*
 * Stand-in for HarmonyX, the HarmonyLib fork BepInEx ships: its PatchAll(Type) overload, which the
 * served Lib.Harmony lacks, handed on to Lib.Harmony's class processor.
 */
using System;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Applies the patches that one annotated class declares.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
