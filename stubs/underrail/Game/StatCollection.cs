/*
 * Stand-in for the game's stat collections (not the real game): a character's abilities or
 * skills, found by name (ignoring case) or by type; re() is the sheet they belong to.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

public abstract class StatCollection
{
    /// <summary>A stat that knows the list it is in.</summary>
    public interface IMember
    {
        void Join(StatCollection list);
    }

    readonly efk sheet;

    protected StatCollection(efk sheet)
    {
        this.sheet = sheet;
    }

    /// <summary>The sheet the stats belong to.</summary>
    public efk re() => sheet;
}

public class StatCollection<T> : StatCollection, IEnumerable<T> where T : class
{
    readonly List<T> stats;
    readonly Func<T, string> nameOf;

    public StatCollection(efk sheet, IEnumerable<T> stats, Func<T, string> nameOf) : base(sheet)
    {
        this.stats = stats.ToList();
        this.nameOf = nameOf;
        foreach (var s in this.stats.OfType<IMember>()) s.Join(this);
    }

    /// <summary>The stat of that name; null when there is none.</summary>
    public T a(string name) => stats.FirstOrDefault(s => string.Equals(nameOf(s), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The stat of that type; null when there is none.</summary>
    public TStat Get<TStat>() => stats.OfType<TStat>().FirstOrDefault();

    public IEnumerator<T> GetEnumerator() => stats.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
