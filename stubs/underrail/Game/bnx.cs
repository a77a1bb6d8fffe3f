/*
 * Stand-in for the game's type bnx (not the real game): geometry of sight: the distance from a
 * tile to an entity or another tile, and the angle between a facing and the way to a point.
 */
using System;
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.Space;

public static class bnx
{
    /// <summary>The distance from the tile to the entity's position.</summary>
    public static double a(Point from, b0b to)
    {
        var at = to.aj();
        return Distance(from.X, from.Y, at.X, at.Y);
    }

    /// <summary>The distance between two tiles.</summary>
    public static double a(Point from, Point to)
    {
        return Distance(from.X, from.Y, to.X, to.Y);
    }

    /// <summary>The angle in degrees (0 to 180) between the facing and the way from one point to another.</summary>
    public static double a(Vector2 from, HorizontalDirection facing, Vector2 to)
    {
        var way = to - from;
        if (way == Vector2.Zero) return 0;
        // North is up the map (y falling), the facings going clockwise 45 degrees apart.
        double facingAngle = (int)facing * 45.0;
        double wayAngle = Math.Atan2(way.X, -way.Y) * 180.0 / Math.PI;
        double diff = Math.Abs(wayAngle - facingAngle) % 360.0;
        return diff > 180.0 ? 360.0 - diff : diff;
    }

    private static double Distance(float x1, float y1, float x2, float y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
