/*
 * Stand-in for the game's type b0b (not the real game): an entity on the map. It holds its
 * aspects by type, its position and facing, the area it stands in, and the public fields Works
 * reads by name (d position, f floor, g ground, j state, z footprint, ac/ad scale).
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.Space;

public class b0b : cae
{
    /// <summary>The position on the map.</summary>
    public Vector3 d;

    /// <summary>Whether the entity is a floor.</summary>
    public bool f;

    /// <summary>Whether the entity is the ground.</summary>
    public bool g;

    /// <summary>The entity's state.</summary>
    public int j;

    /// <summary>The footprint in tiles; null when unset.</summary>
    public Vector2? z;

    /// <summary>The scale factors.</summary>
    public float ac = 1f;
    public float ad = 1f;

    private readonly Dictionary<Type, object> aspects = new Dictionary<Type, object>();
    private aud area;
    private bjp blocking;
    private bool started;
    private long discoveredBy;
    private long seenBy;

    public Vector3 Location
    {
        get { return d; }
        set { d = value; }
    }

    public HorizontalDirection VisualDirection { get; set; }

    /// <summary>The aspect of type T (or one deriving from it), or null.</summary>
    public T GetAspect<T>() where T : class
    {
        object found;
        if (aspects.TryGetValue(typeof(T), out found)) return (T)found;
        foreach (var aspect in aspects.Values)
        {
            if (aspect is T) return (T)aspect;
        }
        return null;
    }

    /// <summary>Gives the entity an aspect of type T, in place of any it had.</summary>
    public void SetAspect<T>(T aspect) where T : class
    {
        aspects[typeof(T)] = aspect;
    }

    /// <summary>The position.</summary>
    public Vector3 aj() { return d; }

    /// <summary>The position.</summary>
    public Vector3 acr() { return d; }

    /// <summary>Moves the entity.</summary>
    public void acs(Vector3 at) { d = at; }

    /// <summary>The size in tiles: the footprint, one tile when none is set.</summary>
    public Vector2 ai() { return z ?? Vector2.One; }

    /// <summary>The facing.</summary>
    public HorizontalDirection ao() { return VisualDirection; }

    /// <summary>Turns the entity.</summary>
    public void a(HorizontalDirection facing) { VisualDirection = facing; }

    /// <summary>Hands the entity what it blocks with.</summary>
    public void a(bjp value) { blocking = value; }

    /// <summary>The area the entity stands in, or null.</summary>
    public aud ag() { return area; }

    /// <summary>Records the area the entity stands in (the area calls it when it takes the entity in).</summary>
    public void a(aud value) { area = value; }

    /// <summary>Takes the entity out of its area (and off its tile there).</summary>
    public void an()
    {
        if (area != null)
        {
            area.d().Remove(this);
            var tile = area.b((int)Math.Floor(d.X), (int)Math.Floor(d.Y));
            if (tile != null) tile.g().Remove(this);
        }
        area = null;
    }

    /// <summary>Starts the entity; false when it had started already.</summary>
    public bool bc(bool withArea)
    {
        if (started) return false;
        started = true;
        return true;
    }

    /// <summary>Stops the entity.</summary>
    public void w() { started = false; }

    /// <summary>Whether any of the observers has seen the entity.</summary>
    public bool b(long observer) { return (discoveredBy & observer) != 0; }

    /// <summary>Whether any of the observers sees the entity now.</summary>
    public bool c(long observer) { return (seenBy & observer) != 0; }

    /// <summary>The observers see the entity now (and so have seen it), or no longer see it.</summary>
    public void Sight(long observer, bool sees)
    {
        seenBy = sees ? seenBy | observer : seenBy & ~observer;
        if (sees) discoveredBy |= observer;
    }
}
