/*
 * Stand-in for the game's type aud (not the real game): an area of a zone: its name and size in
 * tiles, its tiles, the entities in it, its triggers and its light.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class aud
{
    private readonly c1a zone;
    private readonly ak1[,] tiles;
    private readonly List<b0b> entities = new List<b0b>();
    private readonly List<ya> triggers = new List<ya>();
    private bool started;
    private Color ambient = Color.White;
    private Color darkest = Color.Black;
    private Color brightest = Color.White;

    public aud(c1a zone, string name, int width, int height)
    {
        this.zone = zone;
        Name = name;
        Size = new esj(width, height);
        tiles = new ak1[width, height];
        for (int x = 0; x < width; x++)
            for (int y = 0; y < height; y++)
                tiles[x, y] = new ak1(new Point(x, y));
    }

    /// <summary>The area's name.</summary>
    public string Name { get; set; }

    /// <summary>The size in tiles.</summary>
    public esj Size { get; private set; }

    /// <summary>The size in tiles.</summary>
    public esj n() { return Size; }

    /// <summary>The area's ambient light.</summary>
    public Color p() { return ambient; }

    /// <summary>The darkest the area's light gets.</summary>
    public Color h() { return darkest; }

    /// <summary>The brightest the area's light gets.</summary>
    public Color k() { return brightest; }

    /// <summary>Sets the area's light: ambient, darkest and brightest.</summary>
    public void a(Color ambientLight, Color darkestLight, Color brightestLight)
    {
        ambient = ambientLight;
        darkest = darkestLight;
        brightest = brightestLight;
    }

    /// <summary>The zone the area is part of.</summary>
    public c1a i() { return zone; }

    /// <summary>The entities in the area.</summary>
    public List<b0b> d() { return entities; }

    /// <summary>The area's triggers.</summary>
    public List<ya> j() { return triggers; }

    /// <summary>The tile at (x, y); null off the map.</summary>
    public ak1 b(int x, int y)
    {
        if (x < 0 || y < 0 || x >= Size.c || y >= Size.d) return null;
        return tiles[x, y];
    }

    /// <summary>The entity with that id, or null.</summary>
    public b0b a(Guid id)
    {
        return entities.Find(e => e.qe() == id);
    }

    /// <summary>Takes an entity in: it stands in this area, on the tile under it, and starts when
    /// the area has.</summary>
    public void a(b0b entity)
    {
        if (!entities.Contains(entity)) entities.Add(entity);
        entity.a(this);
        var at = entity.aj();
        var tile = b((int)Math.Floor(at.X), (int)Math.Floor(at.Y));
        if (tile != null && !tile.g().Contains(entity)) tile.g().Add(entity);
        if (started) entity.bc(false);
    }

    /// <summary>Starts the area: each entity in it starts.</summary>
    public void bc(bool withArea)
    {
        started = true;
        foreach (var entity in entities.ToArray())
        {
            entity.bc(withArea);
        }
    }
}
