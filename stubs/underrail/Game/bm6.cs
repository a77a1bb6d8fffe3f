/*
 * Stand-in for the game's type bm6 (not the real game): the AI aspect of an NPC: its behaviour
 * tree, its memory of targets and places, whom it has noticed, and its turn.
 */
using System;
using System.Collections.Generic;

public class bm6 : Ouroboros.Common.Aspects.Aspect<c5x>
{
    el7 behaviour;
    TimeSpan? ab;
    readonly Dictionary<string, object> memory = new Dictionary<string, object>();
    readonly HashSet<amc> noticed = new HashSet<amc>();

    public bm6(c5x owner, el7 behaviour) : base(owner)
    {
        this.behaviour = behaviour;
    }

    /// <summary>What the NPC remembers, by key.</summary>
    public Dictionary<string, object> y6()
    {
        return memory;
    }

    /// <summary>Whether the NPC has noticed this character.</summary>
    public bool e(amc other)
    {
        return other != null && noticed.Contains(other);
    }

    /// <summary>Whether the NPC sees this character now.</summary>
    public bool b(amc other, bool remember)
    {
        bool seen = e(other);
        if (seen && remember) noticed.Add(other);
        return seen;
    }

    /// <summary>Whether the NPC sees this tile.</summary>
    public bool a(ak1 tile)
    {
        return tile != null;
    }

    /// <summary>The awareness poll of a turn.</summary>
    void a(eds turn)
    {
    }

    /// <summary>The NPC's AI turn: awareness first, then its decisions.</summary>
    void r7(eds turn)
    {
        a(turn);
    }
}
