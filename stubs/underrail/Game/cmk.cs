/*
 * Stand-in for the game's type cmk (not the real game): a layer shader: d3 fetches its effect
 * from a drawing context's loaded effects, d4 prepares an effect for a key and a view.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public class cmk
{
    private readonly string name;
    private readonly Dictionary<object, Effect> prepared = new Dictionary<object, Effect>();

    public cmk(string name) { this.name = name; }

    /// <summary>The shader's effect among the loaded ones, or null.</summary>
    public Effect d3(Dictionary<string, Effect> effects, a7m view)
    {
        Effect effect;
        return effects != null && effects.TryGetValue(name, out effect) ? effect : null;
    }

    /// <summary>Prepares the effect for a key.</summary>
    public void d4(Effect effect, object key, a7m view)
    {
        prepared[key] = effect;
    }
}
