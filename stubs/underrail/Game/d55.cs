/*
 * Stand-in for the game's type d55 (not the real game): a node of a dialogue graph: its name, the
 * condition it shows under, and the nodes that follow it.
 */
using System.Collections.Generic;

public class d55
{
    readonly string name;
    readonly List<d55> next = new List<d55>();
    dnh condition;

    public d55(string name)
    {
        this.name = name;
    }

    /// <summary>The node's name.</summary>
    public string j()
    {
        return name;
    }

    /// <summary>The condition the node shows under; null for always.</summary>
    public dnh i()
    {
        return condition;
    }

    public void b(dnh when)
    {
        condition = when;
    }

    /// <summary>The nodes that follow this one.</summary>
    public List<d55> k()
    {
        return next;
    }
}
