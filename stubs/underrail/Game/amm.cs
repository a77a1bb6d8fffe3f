/*
 * Stand-in for the game's type amm (not the real game): a window that closes with a result (OK,
 * Cancel...), as the level-up and creation screens do. Whoever opened it is told once, when it
 * closes, how it closed (a(handler)); a window closed without a result closed with Cancel. A closed
 * window leaves the control it was shown on.
 */
using System;

public class amm : euz
{
    cku result = cku.Cancel;
    bool closed;
    EventHandler<el5> closing;

    /// <summary>Adds a handler told how the window closed, when it closes.</summary>
    public void a(EventHandler<el5> handler)
    {
        closing += handler;
    }

    /// <summary>Closes the window with this result.</summary>
    protected void a(cku r)
    {
        result = r;
        z();
    }

    /// <summary>Closes the window (once): the handlers are told its result.</summary>
    public void z()
    {
        if (closed) return;
        closed = true;
        if (closing != null) closing(this, new el5(result));
        var parent = ag();
        if (parent != null) parent.g(this);
    }
}
