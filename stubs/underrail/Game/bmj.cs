/*
 * Stand-in for the game's type bmj (not the real game): the floating things over entities:
 * a(entity, floating) puts one over an entity; b holds those showing, for the world view to draw.
 */
using System.Collections.Generic;

public static class bmj
{
    /// <summary>The floating things showing, with the entity each floats over.</summary>
    public static readonly List<KeyValuePair<b0b, c3r>> b = new List<KeyValuePair<b0b, c3r>>();

    /// <summary>Puts a floating thing over the entity.</summary>
    public static void a(b0b entity, c3r floating)
    {
        b.Add(new KeyValuePair<b0b, c3r>(entity, floating));
    }
}
