/*
 * Stand-in for the game's type ya (not the real game): a trigger on an area's map: its tiles
 * (Location and Size, read by name) and what happens when an entity walks in (e) or out (f).
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class ya
{
    private readonly HashSet<b0b> inside = new HashSet<b0b>();

    public ya(Point location, esj size)
    {
        Location = location;
        Size = size;
    }

    /// <summary>The corner tile.</summary>
    public Point Location { get; set; }

    /// <summary>The size in tiles.</summary>
    public esj Size { get; set; }

    /// <summary>An entity walks in.</summary>
    public virtual void e(b0b who) { inside.Add(who); }

    /// <summary>An entity walks out.</summary>
    public virtual void f(b0b who) { inside.Remove(who); }
}
