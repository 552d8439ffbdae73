using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace UncappedUpgrades;

/// <summary>
/// Keeps this mod's settings on the host's values while a shared game is running, then
/// restores each player's own. Everything goes through BepInEx's config API (no writing the
/// .cfg files behind BepInEx's back).
/// </summary>
internal static partial class HostConfig
{
    private static ConfigFile cfg;
    private static string messageName;
    private static string[] personal;               // keys that stay per-player, e.g. Section.Key
    private static Dictionary<string, string> whenHostLacksMod;   // key -> value, used if the host's game has no such mod
    private static Func<bool> active;

    // Guest state
    private static readonly Dictionary<ConfigEntryBase, string> originals = new();
    private static CustomMessagingManager.HandleNamedMessageDelegate handler;
    private static IntPtr registeredOn = IntPtr.Zero;
    private static float nextSend;
    private static float joinedAt;
    private static string lastSent, lastApplied;
    private static bool overriding, heardFromHost, warnedMissing;
    private static bool savedFlag;
    private static bool savingPersonal;

    /// <summary>
    /// True only once a host message has arrived since the current override began; Begin resets it
    /// to false.
    /// </summary>
    internal static bool FromHost => overriding && heardFromHost;

    internal static void Init(BasePlugin plugin, string guid, string[] personalKeys,
        Dictionary<string, string> offWithoutHost, Func<bool> isActive = null)
    {
        cfg = plugin.Config;
        messageName = guid + ".HostConfig";
        personal = personalKeys ?? Array.Empty<string>();
        whenHostLacksMod = offWithoutHost ?? new();
        active = isActive;
        cfg.SettingChanged += OnSettingChanged;
        plugin.AddComponent<HostConfigRunner>();
    }

    /// <summary>While joined to someone else's game, a change made in the settings window is a
    /// change to *this player's* preference, not to the host's: remember it for next time.</summary>
    private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        try
        {
            // SavePersonal sets values itself, which raises this event again, and savingPersonal
            // keeps that from recursing. Any exception is swallowed so none escapes into the event
            // raise.
            if (overriding && !savingPersonal && IsPersonal(e.ChangedSetting.Definition)) SavePersonal();
        }
        catch { }
    }

    private static string Id(ConfigDefinition d) => d.Section + "." + d.Key;

    private static bool IsPersonal(ConfigDefinition d)
    {
        foreach (var p in personal)
            if (p.EndsWith(".*") ? d.Section == p.Substring(0, p.Length - 2) : Id(d) == p)
                return true;
        return false;
    }

    internal static void Tick()
    {
        try
        {
            var nm = NetworkManager.Singleton;
            var online = nm != null && nm.IsListening;
            var guest = online && !nm.IsServer && (active == null || active());

            if (!guest)
            {
                // Hosting or offline both hand the player's own values back first.
                if (overriding) Restore();
                if (online && nm.IsServer) HostTick(nm);
                // Leaving the network clears the marker so the next session registers its handler
                // again.
                if (!online) registeredOn = IntPtr.Zero;
                return;
            }
            ClientTick(nm);
        }
        catch (Exception ex) { Plugin.Log.LogError($"Host settings: {ex.Message}"); }
    }

    // ---------------- Host side ----------------

    private static void HostTick(NetworkManager nm)
    {
        // Unscaled time keeps the 1.5 s rhythm going while the game's time scale is 0.
        if (Time.unscaledTime < nextSend || nm.CustomMessagingManager == null) return;
        nextSend = Time.unscaledTime + 1.5f;

        var parts = new List<string>();
        foreach (var kv in cfg)
        {
            if (IsPersonal(kv.Key)) continue;
            parts.Add(kv.Key.Section + "\u001F" + kv.Key.Key + "\u001F" + kv.Value.GetSerializedValue());
        }
        var payload = string.Join("\u001E", parts);

        // The string is written at two bytes per char, and the 64 spare bytes cover the length
        // header: 100 chars gives 264 bytes.
        using var writer = new FastBufferWriter(payload.Length * 2 + 64, Allocator.Temp);
        writer.WriteValueSafe(payload, false);
        // Sent every round, changed or not, so a guest who joins late still gets the full set.
        nm.CustomMessagingManager.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableFragmentedSequenced);

        if (payload != lastSent)
        {
            lastSent = payload;
            Plugin.Log.LogInfo("Sending this game's settings to all players.");
        }
    }

    // ---------------- Guest side ----------------

    /// <summary>Listens for the host's settings once a session, and falls back on whenHostLacksMod
    /// when the host sends none.</summary>
    private static void ClientTick(NetworkManager nm)
    {
        // First guest frame of this session: listen for the host's settings.
        if (registeredOn != nm.Pointer)
        {
            if (nm.CustomMessagingManager == null) return;
            handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                new Action<ulong, FastBufferReader>(OnReceived));
            nm.CustomMessagingManager.RegisterNamedMessageHandler(messageName, handler);
            registeredOn = nm.Pointer;
            joinedAt = Time.unscaledTime;
            warnedMissing = false;        // each session may find another host without the mod
            return;
        }

        // Nothing in 5 s, a few of the host's 1.5 s rounds: the host's game has no such mod.
        if (heardFromHost || warnedMissing || Time.unscaledTime - joinedAt < 5f) return;
        if (!overriding) Begin();
        warnedMissing = true;
        foreach (var kv in whenHostLacksMod) Set(kv.Key, kv.Value);
        Plugin.Log.LogWarning("No settings from the host: its game has no such mod, so fallback values are used while joined.");
    }

    private static void OnReceived(ulong sender, FastBufferReader reader)
    {
        try
        {
            reader.ReadValueSafe(out string payload, false);

            // First message: remember this player's own values, switch saving off.
            if (!overriding) Begin();

            heardFromHost = true;
            // The host repeats the same payload every 1.5 s, so only a different one is applied.
            if (payload == lastApplied) return;
            lastApplied = payload;

            int n = 0;
            foreach (var entry in payload.Split('\u001E'))
            {
                var p = entry.Split('\u001F');
                if (p.Length != 3) continue;
                var def = new ConfigDefinition(p[0], p[1]);
                if (IsPersonal(def)) continue;
                // Keys this player's config doesn't have return false and aren't counted.
                if (Set(Id(def), p[2])) n++;
            }
            Plugin.Log.LogInfo($"Using the host's settings ({n} values).");
        }
        catch (Exception ex) { Plugin.Log.LogError($"Host settings (receive): {ex.Message}"); }
    }

    private static void Begin()
    {
        overriding = true;
        heardFromHost = false;
        warnedMissing = false;
        lastApplied = null;
        // Put back in Restore, so a player who had saving off keeps it off.
        savedFlag = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;          // don't touch any file while the host's values are in use
    }

    private static bool Set(string id, string value)
    {
        foreach (var kv in cfg)
        {
            if (Id(kv.Key) != id) continue;
            var entry = kv.Value;
            // Only the first override of an entry is recorded, so later host changes never replace
            // the player's own value.
            if (!originals.ContainsKey(entry)) originals[entry] = entry.GetSerializedValue();
            if (entry.GetSerializedValue() != value) entry.SetSerializedValue(value);   // no-op if equal
            return true;
        }
        return false;
    }

    /// <summary>Save the settings window's current contents, but in the player's *own* values for
    /// everything the host's ones are standing in. Then put the host's back: every change from
    /// now on (window or a client .cfg edit) stays the player's and reaches the file on the way out.</summary>
    private static void SavePersonal()
    {
        savingPersonal = true;
        var newValues = new Dictionary<ConfigEntryBase, string>();
        try
        {
            foreach (var kv in originals)
            {
                newValues[kv.Key] = kv.Key.GetSerializedValue();
                // The player's own values are swapped in just for the Save call, and the host's
                // are kept in newValues.
                kv.Key.SetSerializedValue(kv.Value);
            }
            cfg.Save();
        }
        finally
        {
            // This sits in finally so the host's values come back even when Save throws.
            foreach (var kv in newValues)
                try { kv.Key.SetSerializedValue(kv.Value); } catch { }
            savingPersonal = false;
        }
    }

    private static void Restore()
    {
        foreach (var kv in originals)
            try { kv.Key.SetSerializedValue(kv.Value); } catch { }
        // Cleared so the next session records fresh originals.
        originals.Clear();
        overriding = false;
        heardFromHost = false;
        lastApplied = null;
        // Values set back while saving was off haven't reached the file, so Save is called
        // explicitly.
        cfg.SaveOnConfigSet = savedFlag;
        try { cfg.Save(); } catch { }
        Plugin.Log.LogInfo("Left the game; back to this computer's own settings.");
    }
}

public class HostConfigRunner : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this IntPtr constructor for a managed type used as a Unity component.
    /// </summary>
    public HostConfigRunner(IntPtr ptr) : base(ptr) { }
    private void Update() => HostConfig.Tick();
}
