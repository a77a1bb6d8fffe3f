/*
 * Stand-in for the game's type ez2 (not the real game): the item factory. An item's path
 * (currency\StygianCoin) names its definition file, data/rules/items/<path>.item under the
 * game's folder (the text format bk3.LoadFromBinaryFile reads). b(path) answers from the cache,
 * loading on first use; b(path, cache) loads the file, keeping the result when asked to; a(path)
 * makes a new stack of one item (a Firearm for a weapon).
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class ez2
{
    /// <summary>Loaded definitions by path.</summary>
    static readonly Dictionary<string, bk3> a_ = new Dictionary<string, bk3>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The definition at the path, from the cache when loaded before; null for an unknown path.</summary>
    public static bk3 b(string path)
    {
        return a_.TryGetValue(path, out var d) ? d : b(path, true);
    }

    /// <summary>Loads the definition at the path (null when there is no such file), into the cache when <paramref name="cache"/> is set.</summary>
    public static bk3 b(string path, bool cache)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "data", "rules", "items", path.Replace('\\', Path.DirectorySeparatorChar) + ".item");
        if (!File.Exists(file)) return null;
        var d = bk3.LoadFromBinaryFile<bk3>(file);
        if (cache) a_[path] = d;
        return d;
    }

    /// <summary>A new stack of one item of the path's definition; null for an unknown path.</summary>
    public static coh a(string path)
    {
        var d = b(path);
        return d == null ? null : d is WeaponDefinition ? new Firearm(d) : new coh(d);
    }
}
