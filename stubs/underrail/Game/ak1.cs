/*
 * Stand-in for the game's type ak1 (not the real game): one tile of an area's map. It knows where
 * it is (n), what stands on it (g), the triggers covering it (a(type)), and the light stamps that
 * fall on it (field d, read by name), whose brightest colour is the tile's light (f).
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.Lightning;

public class ak1
{
    private readonly Point at;
    private readonly List<b0b> standing = new List<b0b>();

    /// <summary>The light stamps on the tile, by stamp id.</summary>
    public Dictionary<Guid, c3y> d = new Dictionary<Guid, c3y>();

    /// <summary>The triggers covering the tile (the area fills it).</summary>
    public readonly List<ya> Triggers = new List<ya>();

    public ak1(Point at)
    {
        this.at = at;
    }

    /// <summary>The tile's place on the map.</summary>
    public Point n() { return at; }

    /// <summary>The entities standing on the tile (the area keeps it).</summary>
    public List<b0b> g() { return standing; }

    /// <summary>The triggers of this type (or deriving from it) covering the tile.</summary>
    public List<ya> a(Type kind)
    {
        return Triggers.FindAll(t => kind.IsInstanceOfType(t));
    }

    /// <summary>The tile's light: the brightest colour of the brightening stamps on it, null when none.</summary>
    public Color? f()
    {
        Color? best = null;
        foreach (var stamp in d.Values)
        {
            var light = stamp == null || stamp.a() == null ? null : stamp.a().aej();
            if (light == null || light.a() == LightType.Darken) continue;
            var c = light.b();
            if (best == null || c.R + c.G + c.B > best.Value.R + best.Value.G + best.Value.B) best = c;
        }
        return best;
    }
}
