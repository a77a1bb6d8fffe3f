/*
 * Stand-in for the game's stat collections (not the real game): a character's abilities or
 * skills, found by name (ignoring case) or by type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public class StatCollection<T> : IEnumerable<T> where T : class
{
    readonly List<T> stats;
    readonly Func<T, string> nameOf;

    public StatCollection(IEnumerable<T> stats, Func<T, string> nameOf)
    {
        this.stats = stats.ToList();
        this.nameOf = nameOf;
    }

    /// <summary>The stat of that name; null when there is none.</summary>
    public T a(string name) => stats.FirstOrDefault(s => string.Equals(nameOf(s), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The stat of that type; null when there is none.</summary>
    public TStat Get<TStat>() => stats.OfType<TStat>().FirstOrDefault();

    public IEnumerator<T> GetEnumerator() => stats.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
