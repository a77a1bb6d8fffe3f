/*
 * Stand-in for the game's type bl1 (not the real game): the keeper of the zones left behind:
 * yp(key, zone, leaving) stores a zone under a key (leaving says the zone is left for good).
 */
using System.Collections.Generic;

public class bl1
{
    private readonly Dictionary<string, c1a> stored = new Dictionary<string, c1a>();

    /// <summary>Stores the zone under the key.</summary>
    public void yp(string key, c1a zone, bool leaving)
    {
        stored[key] = zone;
    }
}
