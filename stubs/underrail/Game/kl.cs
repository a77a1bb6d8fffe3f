/*
 * Stand-in for the game's type kl (not the real game): what the game keeps for the run being
 * played by name; a() empties it before a new game starts.
 */
using System.Collections.Generic;

public static class kl
{
    private static readonly Dictionary<string, object> kept = new Dictionary<string, object>();

    public static void a()
    {
        kept.Clear();
    }
}
