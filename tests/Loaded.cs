using System;
using System.IO;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// The plug-in's state is static: one Load a run, and one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UncappedUpgrades.Tests;

/// <summary>The plug-in as BepInEx loads it, once a run, after the player edited its .cfg.</summary>
internal static class Loaded
{
    internal static readonly string CfgPath = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    internal static readonly float MultiplierFromFile;
    private static readonly StringWriter log = new();

    static Loaded()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
        File.WriteAllText(CfgPath, "[Limits]\nLimitMultiplier = 2.5\n");
        Console.SetOut(log);
        new Plugin().Load();
        MultiplierFromFile = Plugin.LimitMultiplier.Value;
    }

    /// <summary>Offline, with these settings of the player's own; returns where the log stands.</summary>
    internal static int Settings(bool enabled = true, float multiplier = 0f, string keep = "")
    {
        Leave();
        new RunManager().OnDestroy();
        Plugin.Enabled.Value = enabled;
        Plugin.LimitMultiplier.Value = multiplier;
        Plugin.KeepLimitsFor.Value = keep;
        return log.GetStringBuilder().Length;
    }

    internal static int Count(string text, int since = 0) => Regex.Matches(log.ToString()[since..], Regex.Escape(text)).Count;

    internal static CharacterImprovementItem Item(StatType stat, float current, float limit)
        => new() { Stat = stat, CurrentValue = current, statLimitForOffer = limit };

    /// <summary>Whether the shop lists the upgrade, and whether it can still be offered.</summary>
    internal static (bool listed, bool canOffer) Offer(CharacterImprovementItem item)
    {
        var shop = new ImprovementInventoryGenerator { Improvements = { item } };
        return (shop.GetAllPossibleCharacterImprovements().Count == 1, item.CanStillOffer());
    }

    internal static void Frames(int count, float seconds)
    {
        for (var i = 0; i < count; i++) Engine.RunFrame(seconds);
    }

    /// <summary>A shared game: a host and one guest of it, and this player the guest.</summary>
    internal static (NetworkManager host, NetworkManager guest) Join()
    {
        var host = new NetworkManager();
        host.StartHost();
        var guest = new NetworkManager();
        guest.StartClient(host);
        NetworkManager.Singleton = guest;
        return (host, guest);
    }

    /// <summary>Shuts the players down and runs a frame offline.</summary>
    internal static void Leave(params NetworkManager[] players)
    {
        foreach (var player in players) player.Shutdown();
        NetworkManager.Singleton = null;
        Engine.RunFrame(0.1f);
    }
}
