/*
 * Stand-in for the game's type c3y (not the real game): a light stamp on a tile: the light source
 * (a) and the id of the stamp group it belongs to (c).
 */
using System;

public class c3y
{
    private readonly ae7 source;
    private readonly Guid group;

    public c3y(ae7 source, Guid group)
    {
        this.source = source;
        this.group = group;
    }

    /// <summary>The light source.</summary>
    public ae7 a() { return source; }

    /// <summary>The stamp group (one light's stamps share it).</summary>
    public Guid c() { return group; }
}
