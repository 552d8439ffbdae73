// Stand-in for HarmonyX's Harmony.PatchAll(Type), which Lib.Harmony (the served package) lacks.
using System;

namespace HarmonyLib;

public static class HarmonyPatchAllExtensions
{
    /// <summary>Applies the patches that one class declares.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
