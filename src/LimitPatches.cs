using System;
using System.Collections.Generic;
using HarmonyLib;

namespace UncappedUpgrades;

/// <summary>Two gates on a stat upgrade, both in the game's assemblies: the "possible improvements"
/// list the shop picks from and the per-item check whether it can still be offered. Lift both and
/// the item keeps being offered.</summary>
[HarmonyPatch]
internal static class LimitPatches
{
    private static string keepCacheKey;
    /// <summary>
    /// The set parsed from keepCacheKey is rebuilt only when the string changes, so an unknown name
    /// warns once per change.
    /// </summary>
    private static HashSet<StatType> keep = new();

    private static bool Kept(StatType stat)
    {
        var key = HostSettings.KeepLimitsFor ?? "";
        if (key != keepCacheKey)
        {
            keepCacheKey = key;
            keep = new();
            // Commas and spaces both separate: "Dodge, Armor" gives Dodge and Armor.
            foreach (var name in key.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Case-insensitive, so "dodge" matches Dodge.
                if (Enum.TryParse<StatType>(name.Trim(), true, out var parsed)) keep.Add(parsed);
                else Plugin.Log.LogWarning($"KeepLimitsFor: unknown stat \"{name}\".");
            }
        }
        return keep.Contains(stat);
    }

    // The shop builds its list through a lambda inside the method body; this patches that lambda.
    [HarmonyPatch(typeof(ImprovementInventoryGenerator), "_GetAllPossibleCharacterImprovements_b__33_2")]
    [HarmonyPrefix]
    private static bool ShopFilter_Prefix(CharacterImprovementItem improvement, ref bool __result, out float __state)
        => Before(improvement, ref __result, out __state);

    [HarmonyPatch(typeof(ImprovementInventoryGenerator), "_GetAllPossibleCharacterImprovements_b__33_2")]
    [HarmonyPostfix]
    private static void ShopFilter_Postfix(CharacterImprovementItem improvement, float __state) => After(improvement, __state);

    [HarmonyPatch(typeof(CharacterImprovementItem), nameof(CharacterImprovementItem.CanStillOffer))]
    [HarmonyPrefix]
    private static bool CanStillOffer_Prefix(CharacterImprovementItem __instance, ref bool __result, out float __state)
        => Before(__instance, ref __result, out __state);

    [HarmonyPatch(typeof(CharacterImprovementItem), nameof(CharacterImprovementItem.CanStillOffer))]
    [HarmonyPostfix]
    private static void CanStillOffer_Postfix(CharacterImprovementItem __instance, float __state) => After(__instance, __state);

    private static bool Before(CharacterImprovementItem item, ref bool __result, out float __state)
    {
        // NaN marks "nothing changed", so After leaves the item alone.
        __state = float.NaN;
        try
        {
            if (item == null || !HostSettings.Enabled) return true;
            var limit = item.statLimitForOffer;
            if (limit == 0f) return true;                       // no limit on this item in the game
            if (Kept(item.Stat)) return true;                   // counts against the cap on purpose

            var mult = HostSettings.LimitMultiplier;

            // At 0 there is no limit at all: tell the game "yes, offer this" and leave the item alone.
            if (mult <= 0f)
            {
                if (!loggedOnce) { loggedOnce = true; Plugin.Log.LogInfo("Upgrade limits removed: stat upgrades keep being offered."); }
                __result = true;
                // Skips the original method. __state is still NaN, so the postfix does nothing.
                return false;
            }

            __state = limit;                                    // restored after, not on exception
            // The game's own check runs against the scaled limit, e.g. 10 × 2 = 20, and After puts
            // 10 back.
            item.statLimitForOffer = limit * mult;
            return true;
        }
        catch (Exception e) { Plugin.Log.LogError($"Upgrade limit: {e.Message}"); return true; }
    }

    /// <summary>
    /// Never reset, so the message appears once per launch.
    /// </summary>
    private static bool loggedOnce;

    private static void After(CharacterImprovementItem item, float __state)
    {
        if (float.IsNaN(__state) || item == null) return;
        // Puts the game's value back after either patched method, for every other reader of the
        // item.
        try { item.statLimitForOffer = __state; } catch { }
    }
}
