/*
 * Stand-in for the game's type c8j (not the real game): the stores (merchants' stock books) by
 * id: b, filled as the game reads its store data; a(id) the store with that id.
 */
using System;
using System.Collections.Generic;

public static class c8j
{
    /// <summary>The stores by id.</summary>
    public static readonly Dictionary<string, p9> b = new Dictionary<string, p9>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The store with that id, or null.</summary>
    public static p9 a(string id)
    {
        p9 store;
        return id != null && b.TryGetValue(id, out store) ? store : null;
    }
}
