/*
 * Stand-in for the game's type pd (not the real game): a behaviour tree node that groups child
 * nodes; g() is the children.
 */
using System.Collections.Generic;

public class pd : c96
{
    private readonly List<c96> children = new List<c96>();

    public pd(string name) : base(name) { }

    /// <summary>The child nodes.</summary>
    public List<c96> g() { return children; }
}
