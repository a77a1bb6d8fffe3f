/*
 * Stand-in for the game's type c1 (not the real game): the arguments of a value change (an item
 * slot's item, a slider's value): the old value b() and the new one a().
 */
using System;

public class c1 : EventArgs
{
    private readonly object before;
    private readonly object after;

    public c1(object before, object after)
    {
        this.before = before;
        this.after = after;
    }

    /// <summary>The new value.</summary>
    public object a() { return after; }

    /// <summary>The old value.</summary>
    public object b() { return before; }
}
