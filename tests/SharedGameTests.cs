/*
 * Runs the plug-in through shared games: Join makes a host and a guest, and setting
 * NetworkManager.Singleton chooses whose frames run, as EarlyUpdate delivers only that player's
 * inbox. Host steps run with the host as Singleton, and the guest then needs a frame of its own
 * before anything sent reaches it. Each test ends in Leave, back offline on the player's own
 * settings.
 */
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using static UncappedUpgrades.Tests.Loaded;

namespace UncappedUpgrades.Tests;

/// <summary>Jobs 6–9: a shared game keeps every player on the host's settings.</summary>
public class SharedGameTests
{
    [Fact]
    public void Run_start_sends_the_hosts_settings_once_and_the_guest_uses_them_until_RunManager_goes()
    {
        var mark = Settings();
        var (host, guest) = Join();
        var hostRun = new RunManager();
        var guestRun = new RunManager();
        guestRun.OnNetworkSpawn();
        NetworkManager.Singleton = host;
        Plugin.Enabled.Value = false;
        // On the host, StartRunOnServerRpc also runs again in the Server stage, yet only one
        // message is expected below.
        hostRun.StartRunOnServerRpc();
        // Switched back on at once, so the guest's Enabled=False can only come from the message.
        Plugin.Enabled.Value = true;
        NetworkManager.Singleton = guest;
        Engine.RunFrame(0.1f);
        Assert.Equal(1, Count("Using the host's upgrade-limit settings: Enabled=False;LimitMultiplier=0;KeepLimitsFor=", mark));
        Assert.Equal((false, false), Offer(Item(StatType.Damage, 12, 10)));
        guestRun.OnDestroy();
        Assert.Equal((true, true), Offer(Item(StatType.Damage, 12, 10)));
        Leave(host, guest);
    }

    [Fact]
    public void The_host_sends_all_settings_to_each_guest_every_one_and_a_half_seconds()
    {
        var mark = Settings(multiplier: 7f, keep: "Luck");
        var (host, guest) = Join();
        var received = new List<string>();
        guest.CustomMessagingManager.RegisterNamedMessageHandler(Plugin.Guid + ".HostConfig", (_, reader) =>
        {
            reader.ReadValueSafe(out string payload, false);
            received.Add(payload);
        });
        NetworkManager.Singleton = host;
        // Twelve half-second frames make six seconds as host, and 4 sends are expected; they wait
        // in the guest's inbox until it runs a frame.
        Frames(12, 0.5f);
        NetworkManager.Singleton = guest;
        Engine.RunFrame(0.1f);
        Assert.Equal(4, received.Count);
        // Each setting is section, key and value joined by U+001F, and settings are joined to each
        // other by U+001E.
        Assert.Equal("Limits\u001FEnabled\u001Ftrue\u001ELimits\u001FLimitMultiplier\u001F7\u001ELimits\u001FKeepLimitsFor\u001FLuck", received[0]);
        Assert.Equal(1, Count("Sending this game's settings to all players.", mark));
        Leave(host, guest);
    }

    [Fact]
    public void A_guest_follows_the_host_without_writing_its_file_and_gets_its_own_back_on_leaving()
    {
        Settings();
        var (host, guest) = Join();
        Engine.RunFrame(0.1f);
        // The plug-in as host sends its settings.
        NetworkManager.Singleton = host;
        Plugin.LimitMultiplier.Value = 3f;
        Plugin.KeepLimitsFor.Value = "Luck";
        Frames(4, 0.5f);
        // Back as the guest, with its own settings.
        Plugin.LimitMultiplier.Value = 0f;
        Plugin.KeepLimitsFor.Value = "";
        var own = File.ReadAllText(CfgPath);
        NetworkManager.Singleton = guest;
        Engine.RunFrame(0.1f);
        Assert.Equal(3f, Plugin.LimitMultiplier.Value);
        Assert.Equal("Luck", Plugin.KeepLimitsFor.Value);
        // Following the host leaves the file as the player's own.
        Assert.Equal(own, File.ReadAllText(CfgPath));
        // Deleted first, so finding the file after Leave shows that leaving writes the player's
        // values back.
        File.Delete(CfgPath);
        Leave(host, guest);
        Assert.Equal(0f, Plugin.LimitMultiplier.Value);
        Assert.Equal("", Plugin.KeepLimitsFor.Value);
        Assert.Equal(own, File.ReadAllText(CfgPath));
    }

    [Fact]
    public void A_host_without_the_plugin_switches_the_lift_off_while_joined_each_session()
    {
        var mark = Settings();
        for (var session = 1; session <= 2; session++)
        {
            var (host, guest) = Join();
            // Six seconds and no message, since the host never runs as Singleton.
            Frames(12, 0.5f);
            Assert.False(Plugin.Enabled.Value);
            Assert.Equal(session, Count("No settings from the host", mark));
            // Only the value in use is off; the file keeps true.
            Assert.Contains("Enabled = true", File.ReadAllText(CfgPath));
            Assert.Equal((false, false), Offer(Item(StatType.Damage, 12, 10)));
            Leave(host, guest);
            Assert.True(Plugin.Enabled.Value);
        }
    }
}
