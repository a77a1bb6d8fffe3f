/*
 * Stand-in for the game's feat list (not the real game): the feats a character has, one of each
 * type at most; a feat is told when its character gains (ar) or loses (as) it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class FeatCollection : IEnumerable<ai8>
{
    readonly List<ai8> feats = new List<ai8>();
    readonly efk owner;

    public FeatCollection(efk owner) { this.owner = owner; }

    /// <summary>Whether a feat of the same type is had.</summary>
    public bool a(ai8 feat) => feats.Exists(f => f.GetType() == feat.GetType());

    /// <summary>Gives a feat of the type, unless one is had.</summary>
    public void d(Type type)
    {
        if (feats.Exists(f => f.GetType() == type)) return;
        var feat = (ai8)Activator.CreateInstance(type);
        feats.Add(feat);
        feat.ar(owner);
    }

    /// <summary>Takes the feat of the type away; false when none was had.</summary>
    public bool b(Type type)
    {
        var gone = feats.FindAll(f => f.GetType() == type);
        feats.RemoveAll(gone.Contains);
        foreach (var feat in gone) feat.@as(owner);
        return gone.Count > 0;
    }

    public IEnumerator<ai8> GetEnumerator() => feats.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
