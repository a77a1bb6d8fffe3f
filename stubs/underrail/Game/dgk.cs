/*
 * Stand-in for the game's type dgk (not the real game): the rules' one instance of each ability
 * type, made the first time it is asked for.
 */
using System;
using System.Collections.Generic;

public static class dgk
{
    private static readonly Dictionary<Type, c3n> abilities = new Dictionary<Type, c3n>();

    /// <summary>The ability of that type.</summary>
    public static T Get<T>() where T : c3n
    {
        return (T)c(typeof(T));
    }

    /// <summary>The ability of that type; null for a type that is no ability.</summary>
    public static c3n c(Type type)
    {
        if (type == null || !typeof(c3n).IsAssignableFrom(type) || type.IsAbstract) return null;
        c3n ability;
        if (!abilities.TryGetValue(type, out ability))
        {
            ability = (c3n)Activator.CreateInstance(type, true);
            abilities[type] = ability;
        }
        return ability;
    }
}
