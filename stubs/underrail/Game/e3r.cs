/*
 * Stand-in for the game (not the real game): a blueprint the player knows, as the player's sheet
 * (e3q.d()) lists them: the blueprint's type, made into a blueprint (cwp) on ask.
 */
using System;

public class e3r
{
    private readonly Type type;

    public e3r(Type blueprintType)
    {
        type = blueprintType;
    }

    /// <summary>The blueprint's type.</summary>
    public Type a() { return type; }

    /// <summary>The blueprint, or null when its type cannot be made.</summary>
    public cwp ao()
    {
        if (type == null || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
        return Activator.CreateInstance(type) as cwp;
    }
}
