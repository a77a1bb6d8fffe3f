/*
 * Stand-in for the game's type ea5 (not the real game): the table of named scripts, filled by c()
 * the first time one is asked for; the one static bool records that it was filled.
 */
using System.Collections.Generic;

public static class ea5
{
    private static readonly Dictionary<string, af7> table = new Dictionary<string, af7>();
    private static bool filled;

    /// <summary>Fills the table with the game's own named scripts (the stand-in ships none).</summary>
    private static void c()
    {
        filled = true;
    }

    /// <summary>The named scripts, filled first if need be.</summary>
    public static Dictionary<string, af7> b()
    {
        if (!filled) c();
        return table;
    }

    /// <summary>The script of that name, or null.</summary>
    public static af7 b(string name)
    {
        af7 script;
        return name != null && b().TryGetValue(name, out script) ? script : null;
    }
}
