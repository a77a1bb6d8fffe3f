/*
 * Stand-in for the game's type ck (not the real game): the feats by key (m_a): every feat type of
 * the game, made once when the registry is first used. a(type) is a feat type's key (its name),
 * a(key) the feat of that key, b() all feats.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

public static class ck
{
    private static readonly Dictionary<string, ai8> m_a = Load();

    private static Dictionary<string, ai8> Load()
    {
        var all = new Dictionary<string, ai8>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in typeof(ai8).Assembly.GetTypes())
        {
            if (!typeof(ai8).IsAssignableFrom(type) || type.IsAbstract) continue;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) all[a(type)] = (ai8)ctor.Invoke(null);
        }
        return all;
    }

    /// <summary>The key of a feat type.</summary>
    public static string a(Type type) { return type.Name; }

    /// <summary>The feat of that key, or null.</summary>
    public static ai8 a(string key)
    {
        ai8 feat;
        return key != null && m_a.TryGetValue(key, out feat) ? feat : null;
    }

    /// <summary>All feats.</summary>
    public static IEnumerable<ai8> b() { return m_a.Values; }
}
