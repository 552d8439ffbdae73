using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace UncappedUpgrades;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BasePlugin
{
    public const string Guid = "minetro.UncappedUpgrades";
    public const string Name = "UncappedUpgrades";
    public const string Version = "1.0.1";

    internal static BepInEx.Logging.ManualLogSource Log;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> LimitMultiplier;
    internal static ConfigEntry<string> KeepLimitsFor;

    public override void Load()
    {
        Log = base.Log;

        // While joined to someone else's game, the host's values ride along every 1.5 s and
        // nothing is written to this player's file; on leaving, this player's own values are back.
        HostConfig.Init(this, Guid, personalKeys: System.Array.Empty<string>(),
            // A host without this mod doesn't lift the limits: switch them off here while joined.
            offWithoutHost: new() { ["Limits.Enabled"] = "false" });

        // HostConfig gets no personal keys, so while joined all three settings follow the host.
        Enabled = Config.Bind("Limits", "Enabled", true,
            "Remove (or raise) the limits on stat upgrades in the level-up shop.");
        // 0 is the default and means no limit. BepInEx keeps the value within 0–100.
        LimitMultiplier = Config.Bind("Limits", "LimitMultiplier", 0f,
            new ConfigDescription("0 = no limits at all. Otherwise the game's limits are multiplied by this (2 = twice as high).",
                new AcceptableValueRange<float>(0f, 100f)));
        KeepLimitsFor = Config.Bind("Limits", "KeepLimitsFor", "",
            "Stats that keep the game's normal limit, comma-separated (e.g. \"Dodge, Armor\"). " +
            "Names: Damage, Size, FireRate, MovementSpeed, MaxHealth, HealthRegeneration, Armor, " +
            "Dodge, CriticalChance, CriticalDamage, Luck, XPGain, PickupRadius, Range, Speed, " +
            "LifeTime, Projectiles, Rerolls, Revives, ReviveSpeed, GoldGain.");

        var harmony = new Harmony(Guid);
        // LimitPatches reads its values through HostSettings, which picks the host's or the local
        // ones.
        harmony.PatchAll(typeof(LimitPatches));
        harmony.PatchAll(typeof(HostSettings));
        Log.LogInfo($"{Name} {Version} ready.");
    }
}
