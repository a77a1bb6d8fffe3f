/*
 * Stand-in for the game's type cae (not the real game): a thing on the map with an id (a Guid)
 * and a name (field b, read by name).
 */
using System;

public class cae
{
    private Guid id = Guid.NewGuid();

    /// <summary>The name; null or empty for an unnamed thing.</summary>
    public string b;

    /// <summary>The id.</summary>
    public Guid qe() { return id; }

    /// <summary>Gives the thing a new id.</summary>
    protected void h(Guid value) { id = value; }

    /// <summary>Gives the thing an id, as a loaded bag keeps the one it was saved with.</summary>
    public void i(Guid value) { h(value); }

    /// <summary>Renames the thing.</summary>
    public void q(string name) { b = name; }
}
