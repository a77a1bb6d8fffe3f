/*
 * Stand-in for the game's type d6e (not the real game): conversions of a world position: the tile
 * it stands on, and its flat (x, y) point.
 */
using System;
using Microsoft.Xna.Framework;

public static class d6e
{
    /// <summary>The tile a position lies on.</summary>
    public static Point a(Vector3 position)
    {
        return new Point((int)Math.Floor(position.X), (int)Math.Floor(position.Y));
    }

    /// <summary>The position on the ground plane.</summary>
    public static Vector2 b(Vector3 position)
    {
        return new Vector2(position.X, position.Y);
    }
}
