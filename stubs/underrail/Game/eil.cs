/*
 * Stand-in for the game's type eil (not the real game): the achievement definitions service: the
 * stat-driven achievements by stat name.
 */
using System.Collections.Generic;

public class eil
{
    private readonly Dictionary<string, dh2> stats = new Dictionary<string, dh2>();

    public Dictionary<string, dh2> aq4() { return stats; }
}
