/*
 * Stand-in for the game's type cru (not the real game): what a blow did once it landed: the
 * damage parts dealt (a) and whether it killed (c).
 */
using System.Collections.Generic;

public class cru
{
    /// <summary>The damage parts dealt.</summary>
    public List<csk> a = new List<csk>();

    /// <summary>Whether the blow killed.</summary>
    public bool c;
}
