/*
 * Stand-in for the game's type dk2 (not the real game): the installed expansions. The game reads
 * the ids once (files named after them in data/Expansions) into g, keeps the ids in play in h and
 * caches a flag per expansion (a: Expedition, b: Heavy Duty); clearing the fields makes b() read
 * them again.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class dk2
{
    /// <summary>Expedition (xpbl) is on; null until read.</summary>
    public static bool? a;

    /// <summary>Heavy Duty (xphw) is on; null until read.</summary>
    public static bool? m_b;

    /// <summary>The installed expansion ids; null until read.</summary>
    public static HashSet<string> g;

    /// <summary>The expansion ids in play; null until read.</summary>
    public static HashSet<string> h;

    private static readonly string[] Known = { "xpbl", "xphw" };

    /// <summary>The installed expansion ids, read from the data folder the first time.</summary>
    public static HashSet<string> b()
    {
        if (g == null)
        {
            g = new HashSet<string>();
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "Expansions");
            foreach (string id in Known)
            {
                if (File.Exists(Path.Combine(folder, id))) g.Add(id);
            }
            h = new HashSet<string>(g);
            a = g.Contains("xpbl");
            m_b = g.Contains("xphw");
        }
        return g;
    }

    /// <summary>Whether the expansion is installed.</summary>
    public static bool b(string id)
    {
        return id != null && b().Contains(id.ToLowerInvariant());
    }

    /// <summary>The expansion's name, or null for an unknown id.</summary>
    public static string d(string id)
    {
        switch (id)
        {
            case "xpbl": return "Expedition";
            case "xphw": return "Heavy Duty";
            default: return null;
        }
    }
}
