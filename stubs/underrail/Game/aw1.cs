/*
 * Stand-in for the game's type aw1 (not the real game): map questions: b(a, b) the distance
 * between two entities in tiles, d(tile) whether a tile is water (c, the water tiles, is filled
 * as a zone's map is read).
 */
using System;
using System.Collections.Generic;

public static class aw1
{
    /// <summary>The water tiles.</summary>
    public static readonly HashSet<ak1> c = new HashSet<ak1>();

    /// <summary>The distance between the two entities' positions, in tiles.</summary>
    public static double b(b0b a, b0b b)
    {
        var from = a.aj();
        var to = b.aj();
        double dx = to.X - from.X, dy = to.Y - from.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>Whether the tile is water.</summary>
    public static bool d(ak1 tile)
    {
        return tile != null && c.Contains(tile);
    }
}
