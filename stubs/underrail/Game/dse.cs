/*
 * Stand-in for the game's type dse (not the real game): the world map, the list of its zones'
 * rows (the one field of type List<bfc>, which Works finds by its type).
 */
using System;
using System.Collections.Generic;

[Serializable]
public class dse
{
    private readonly List<bfc> zones = new List<bfc>();

    /// <summary>The zones' rows.</summary>
    public List<bfc> a() { return zones; }
}
