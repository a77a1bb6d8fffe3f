/*
 * Stand-in for the game's type bdl (not the real game): a scroll bar, a slider with an arrow
 * button at each end (d() and e()); j(bool) makes it vertical, f(handler) is told when its value
 * changes.
 */
using System;

public class bdl : c5h
{
    private readonly cao first = new cao();
    private readonly cao last = new cao();
    private bool vertical;

    public bdl()
    {
        aox(first);
        aox(last);
    }

    /// <summary>Makes the bar vertical (true) or horizontal.</summary>
    public void j(bool value) { vertical = value; }

    /// <summary>The arrow button at the start.</summary>
    public cao d() { return first; }

    /// <summary>The arrow button at the end.</summary>
    public cao e() { return last; }

    /// <summary>Adds a handler told when the value changes.</summary>
    public new void f(EventHandler<c1> handler) { base.f(handler); }
}
