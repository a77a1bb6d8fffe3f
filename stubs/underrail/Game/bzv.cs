/*
 * Stand-in for the game's type bzv (not the real game): a view over an NPC's memory (bm6.y6()):
 * the characters it remembers by entity id a(), and its current target g() / a(target).
 */
using System;
using System.Collections.Generic;

public class bzv
{
    private const string Remembered = "Remembered";
    private const string Target = "Target";
    private readonly Dictionary<string, object> memory;

    public bzv(Dictionary<string, object> memory)
    {
        this.memory = memory;
    }

    /// <summary>The characters remembered, by entity id (kept in the memory).</summary>
    public Dictionary<Guid, blk> a()
    {
        object found;
        if (!memory.TryGetValue(Remembered, out found)) memory[Remembered] = found = new Dictionary<Guid, blk>();
        return (Dictionary<Guid, blk>)found;
    }

    /// <summary>The current target, or null.</summary>
    public amc g()
    {
        object found;
        return memory.TryGetValue(Target, out found) ? found as amc : null;
    }

    /// <summary>Sets the current target; null clears it.</summary>
    public void a(amc target)
    {
        if (target == null) memory.Remove(Target);
        else memory[Target] = target;
    }
}
