/*
 * Stand-in for the game's type dak (not the real game): a button: a control (euz) with a font
 * (k), click handlers (c) and an enabled switch (o); a click runs the handlers while enabled.
 */
using System;
using System.Collections.Generic;

public class dak : euz
{
    private readonly List<EventHandler<b25>> clicks = new List<EventHandler<b25>>();
    private string font;
    private bool enabled = true;

    /// <summary>The font's name, or null for the default.</summary>
    public string k() { return font; }
    public void b(string value) { font = value; }

    /// <summary>Adds a click handler.</summary>
    public void c(EventHandler<b25> handler) { clicks.Add(handler); }

    /// <summary>Whether the button can be pressed.</summary>
    public void o(bool value) { enabled = value; }

    /// <summary>Presses the button: the handlers run while it is enabled.</summary>
    public void ae(b25 e)
    {
        if (!enabled) return;
        foreach (var handler in clicks.ToArray()) handler(this, e);
    }

    /// <summary>A click presses the button.</summary>
    protected override void Click(b25 e)
    {
        base.Click(e);
        ae(e);
    }
}
