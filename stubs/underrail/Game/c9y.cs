/*
 * Stand-in for the game's type c9y (not the real game): a loot table: items by their path, each
 * with the chance it is rolled. c() rolls the table: every entry comes out with its chance, made
 * through the item factory (ez2).
 */
using System;
using System.Collections.Generic;

public class c9y
{
    private static readonly Random dice = new Random();
    private readonly List<KeyValuePair<string, double>> entries = new List<KeyValuePair<string, double>>();

    /// <summary>Adds an item, by its path, rolled with the chance (0 to 1).</summary>
    public void a(string itemPath, double chance)
    {
        entries.Add(new KeyValuePair<string, double>(itemPath, chance));
    }

    /// <summary>Rolls the table: the items that came out.</summary>
    public List<bmd> c()
    {
        var rolled = new List<bmd>();
        foreach (var entry in entries)
        {
            if (dice.NextDouble() >= entry.Value) continue;
            coh item = ez2.a(entry.Key);
            if (item != null) rolled.Add(new bmd(item, null));
        }
        return rolled;
    }
}
