/*
 * Stand-in for the game's type bym (not the real game): the set of layers an entity is drawn
 * with.
 */
using System.Collections.Generic;

public class bym
{
    readonly List<a2f> layers = new List<a2f>();

    /// <summary>Adds a layer to the set.</summary>
    public void a(a2f layer)
    {
        layers.Add(layer);
    }
}
