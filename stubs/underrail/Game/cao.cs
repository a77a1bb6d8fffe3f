/*
 * Stand-in for the game's type cao (not the real game): a control that can be clicked and ticked:
 * whether it is ticked ae(), h(bool) to tick it, and c(handler) to be told of clicks.
 */
using System;

public class cao : euz
{
    private bool ticked;
    private EventHandler<b25> clicked;

    /// <summary>Whether the control is ticked.</summary>
    public bool ae() { return ticked; }

    /// <summary>Ticks or unticks the control.</summary>
    public void h(bool value) { ticked = value; }

    /// <summary>Adds a handler told of every click.</summary>
    public void c(EventHandler<b25> handler) { clicked += handler; }

    /// <summary>A click tells the handlers.</summary>
    protected override void Click(b25 e)
    {
        base.Click(e);
        if (clicked != null) clicked(this, e);
    }
}
