/*
 * Checks the loaded plug-in and the shop's answers: Settings sets the player's values offline, and
 * Offer reports both the listing filter and CanStillOffer, which the plug-in patches apart and
 * each assertion expects to agree. Counts taken since Settings' mark cover one test; counts
 * without a mark cover the whole run.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using static UncappedUpgrades.Tests.Loaded;

namespace UncappedUpgrades.Tests;

/// <summary>Jobs 1–5: the plug-in loaded, and what the level-up shop offers.</summary>
public class ShopTests
{
    [Fact]
    public void Load_binds_the_cfg_takes_an_edited_value_and_patches_the_shop()
    {
        // 2.5 comes from the .cfg that Loaded wrote before Load.
        Assert.Equal(2.5f, MultiplierFromFile);
        var cfg = File.ReadAllText(CfgPath);
        foreach (var line in new[] { "[Limits]", "Enabled = ", "LimitMultiplier = ", "KeepLimitsFor = " })
            Assert.Contains(line, cfg);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.Name).ToList();
        foreach (var name in new[] { "CanStillOffer", "_GetAllPossibleCharacterImprovements_b__33_2", "OnNetworkSpawn", "OnDestroy", "StartRunOnServerRpc" })
            Assert.Contains(name, patched);
        Assert.Equal(1, Count("UncappedUpgrades 1.0.1 ready."));
    }

    [Fact]
    public void Multiplier_0_keeps_offering_past_the_limit_and_leaves_the_item_alone()
    {
        Settings();
        var item = Item(StatType.Damage, 12, 10);
        Assert.Equal((true, true), Offer(item));
        Assert.Equal((true, true), Offer(item));
        Assert.Equal(10f, item.statLimitForOffer);
        // With no mark, this expects one message in the whole run, however many tests set
        // multiplier 0.
        Assert.Equal(1, Count("Upgrade limits removed"));
    }

    [Fact]
    public void A_multiplier_checks_against_the_raised_limit_then_puts_the_games_back()
    {
        Settings(multiplier: 2f);
        // The limit of 10 times 2 is 20, and 15 < 20, so it is offered; the limit reads 10
        // afterwards.
        var under = Item(StatType.Damage, 15, 10);
        Assert.Equal((true, true), Offer(under));
        Assert.Equal(10f, under.statLimitForOffer);
        // 20 is not below 20.
        Assert.Equal((false, false), Offer(Item(StatType.Damage, 20, 10)));
    }

    [Fact]
    public void KeepLimitsFor_keeps_the_games_limit_in_any_case_with_commas_or_spaces()
    {
        // Mixed case, spaces, commas and empty pieces.
        Settings(keep: "dodge, ARMOR Luck,,");
        Assert.Equal((false, false), Offer(Item(StatType.Dodge, 25, 20)));
        // Limits are strict: 10 against 10 stops.
        Assert.Equal((false, false), Offer(Item(StatType.Armor, 10, 10)));
        Assert.Equal((false, false), Offer(Item(StatType.Luck, 10, 10)));
        Assert.Equal((true, true), Offer(Item(StatType.Damage, 12, 10)));
    }

    [Fact]
    public void An_unknown_stat_is_warned_about_once_per_change()
    {
        var mark = Settings(keep: "Dodge, Bogus");
        Offer(Item(StatType.Damage, 12, 10));
        Offer(Item(StatType.Damage, 12, 10));
        // Two checks give one warning; a new KeepLimitsFor value warns again.
        Assert.Equal(1, Count("unknown stat \"Bogus\"", mark));
        Plugin.KeepLimitsFor.Value = "Bogus";
        Offer(Item(StatType.Damage, 12, 10));
        Assert.Equal(2, Count("unknown stat \"Bogus\"", mark));
    }

    [Fact]
    public void Switched_off_or_with_no_limit_the_game_answers()
    {
        Settings(enabled: false);
        // Switched off, the game's rule answers: 12 ≥ 10 stops, 9 < 10 passes and a limit of 0 is
        // none.
        Assert.Equal((false, false), Offer(Item(StatType.Damage, 12, 10)));
        Assert.Equal((true, true), Offer(Item(StatType.Damage, 9, 10)));
        Assert.Equal((true, true), Offer(Item(StatType.Damage, 99, 0)));
    }
}
