/*
 * Stand-in for the game's type p9 (not the real game): a store: a merchant's stock book, the
 * shipments (d6w) it delivers (b()).
 */
using System.Collections.Generic;

public class p9
{
    private readonly List<d6w> shipments = new List<d6w>();

    /// <summary>The shipments in the book.</summary>
    public List<d6w> b() { return shipments; }
}
