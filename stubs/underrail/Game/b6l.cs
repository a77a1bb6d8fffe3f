/*
 * Stand-in for the game's type b6l (not the real game): the layer shaders by name; a(name) gives
 * the shader of that name, made the first time it is asked for.
 */
using System.Collections.Generic;

public static class b6l
{
    private static readonly Dictionary<string, cmk> shaders = new Dictionary<string, cmk>();

    /// <summary>The shader of that name.</summary>
    public static cmk a(string name)
    {
        cmk shader;
        if (!shaders.TryGetValue(name, out shader)) shaders[name] = shader = new cmk(name);
        return shader;
    }
}
