/*
 * Stand-in for the game's type bym (not the real game): the set of layers an entity is drawn
 * with: the entity (b), its layers (c()) and whether the set draws in the second mode (f).
 */
using System.Collections.Generic;

public class bym
{
    readonly List<a2f> layers = new List<a2f>();

    /// <summary>The entity the set draws.</summary>
    public b0b b;

    /// <summary>Whether the set draws in the second draw mode.</summary>
    public bool f;

    /// <summary>The set's layers, in drawing order.</summary>
    public List<a2f> c()
    {
        return layers;
    }

    /// <summary>Adds a layer to the set.</summary>
    public void a(a2f layer)
    {
        layers.Add(layer);
    }
}
