/*
 * Sends three upgrade-limit settings from the host to every guest when a run starts, and makes
 * guests read them in place of their own. The host builds a "key=value;key=value" string in the
 * start-run RPC's postfix. A guest registers a handler when the RunManager spawns and parses each
 * message into `synced`. The three properties read from `synced` and fall back to the local config
 * entry when a key is absent or unparsable. `synced` is dropped when the RunManager is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;

namespace UncappedUpgrades;

[HarmonyPatch]
internal static class HostSettings
{
    private const string MessageName = "minetro.UncappedUpgrades.Settings";

    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    /// <summary>
    /// Null until the first message arrives; each message replaces the whole dictionary rather than
    /// merging into it.
    /// </summary>
    private static Dictionary<string, string> synced;      // set while connected to someone else's game

    // Always the host's values while joined to someone else's game; the local ones otherwise.
    internal static bool Enabled => synced != null && synced.TryGetValue("Enabled", out var v) && bool.TryParse(v, out var b)
        ? b : Plugin.Enabled.Value;
    /// <summary>
    /// The invariant culture matches how the host formats the number, so "1.5" parses the same on
    /// every locale.
    /// </summary>
    internal static float LimitMultiplier => synced != null && synced.TryGetValue("LimitMultiplier", out var v)
        && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : Plugin.LimitMultiplier.Value;
    internal static string KeepLimitsFor => synced != null && synced.TryGetValue("KeepLimitsFor", out var v) ? v : Plugin.KeepLimitsFor.Value;

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnNetworkSpawn))]
    [HarmonyPostfix]
    private static void Listen()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            // The host returns early because it reads its own config entries directly.
            if (nm == null || nm.IsServer || nm.CustomMessagingManager == null) return;
            // The converted delegate is created once and cached, so later spawns register the same
            // instance again.
            handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                new Action<ulong, FastBufferReader>(OnReceived));
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, handler);
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings (listen): {e}"); }
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload, false);
            var settings = new Dictionary<string, string>();
            foreach (var part in payload.Split(';'))
            {
                var i = part.IndexOf('=');
                // Splits at the first '=', so a value may itself contain '='. Parts with no '=' or
                // an empty key are skipped, and a repeated key keeps its last value.
                if (i > 0) settings[part.Substring(0, i)] = part.Substring(i + 1);
            }
            synced = settings;
            Plugin.Log.LogInfo("Using the host's upgrade-limit settings: " + payload);
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings (receive): {e}"); }
    }

    // ---------------- Host side ----------------

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
    [HarmonyPrefix]
    private static void StartRun_Prefix(RunManager __instance, out bool __state)
    {
        __state = false;
        // This is true only while the RPC body runs on the server. If reading the stage throws, it
        // stays false and nothing is sent.
        try { __state = __instance.__rpc_exec_stage == NetworkBehaviour.__RpcExecStage.Server; } catch { }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRunOnServerRpc))]
    [HarmonyPostfix]
    private static void StartRun_Postfix(bool __state)
    {
        if (!__state) return;
        try
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || nm.CustomMessagingManager == null) return;

            // Any ';' in KeepLimitsFor becomes ',' so it cannot split entries. The receiving limit
            // parser also splits stat names on commas.
            var payload = string.Join(";",
                "Enabled=" + Plugin.Enabled.Value,
                "LimitMultiplier=" + Plugin.LimitMultiplier.Value.ToString(CultureInfo.InvariantCulture),
                "KeepLimitsFor=" + (Plugin.KeepLimitsFor.Value ?? "").Replace(";", ","));

            using var writer = new FastBufferWriter(System.Text.Encoding.UTF8.GetByteCount(payload) * 2 + 64, Allocator.Temp);
            writer.WriteValueSafe(payload, false);
            nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
        }
        catch (Exception e) { Plugin.Log.LogError($"Host settings (send): {e}"); }
    }

    [HarmonyPatch(typeof(RunManager), nameof(RunManager.OnDestroy))]
    [HarmonyPostfix]
    private static void Clear() => synced = null;   // back to the local settings when the session ends
}
