// Does BepInEx's part and the game's: loads the plug-in, runs a few frames, then builds the
// level-up shop from the upgrades given, each Stat=current/limit, and prints what it offers.
using System;
using System.Globalization;
using UncappedUpgrades;
using UnityEngine;

var plugin = new Plugin();
plugin.Load();
for (var i = 0; i < 3; i++) Engine.RunFrame(1f / 60);

var shop = new ImprovementInventoryGenerator();
foreach (var arg in args)
{
    var parts = arg.Split('=', '/');
    if (parts.Length != 3 || !Enum.TryParse<StatType>(parts[0], true, out var stat)
        || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var current)
        || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
    {
        Console.WriteLine("usage: Example Stat=current/limit ...   e.g. Damage=12/10 Dodge=25/20 Luck=3/0 (limit 0 is none)");
        return 1;
    }
    shop.Improvements.Add(new CharacterImprovementItem { Stat = stat, CurrentValue = current, statLimitForOffer = limit });
}

var listed = shop.GetAllPossibleCharacterImprovements();
foreach (var item in shop.Improvements)
    Console.WriteLine($"{item.Stat} {item.CurrentValue}/{item.statLimitForOffer}: " +
        $"listed {(listed.Contains(item) ? "yes" : "no")}, CanStillOffer {(item.CanStillOffer() ? "yes" : "no")}");
return 0;
