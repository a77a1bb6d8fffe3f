/*
 * Stand-in for the game's type ast (not the real game): whether a save can't be loaded: a(version,
 * expansions) is true when the save was written by a newer game or needs an expansion that is
 * not installed.
 */
using System;
using System.Collections.Generic;

public static class ast
{
    /// <summary>Whether the save is refused.</summary>
    public static bool a(Version version, List<string> expansions)
    {
        if (version != null && version > dm9.d) return true;
        if (expansions != null)
        {
            foreach (var id in expansions)
            {
                if (!dk2.b(id)) return true;
            }
        }
        return false;
    }
}
