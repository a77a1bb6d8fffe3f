/*
 * Stand-in for the game's type e4u (not the real game): a popup that asks for a line of text: its
 * text box (field b, holding the text it starts with), its OK button (field c), the answer e() (the
 * box's text), a(handler) to be told when it is answered (OK pressed; the popup then closes) and
 * d() to put the typing focus in the box.
 */
using System;
using Microsoft.Xna.Framework;

public class e4u : euz
{
    private c68 b = new c68();
    private dak c = new dak();
    private EventHandler answered;
    private bool focused;

    public e4u(string initial)
    {
        d(new esj(320, 100));
        b.g(initial);
        b.d(new esj(300, 24));
        b.Location = new Point(10, 10);
        aox(b);
        c.g("OK");
        c.d(new esj(100, 30));
        c.Location = new Point(110, 54);
        c.c((sender, e) =>
        {
            if (answered != null) answered(this, EventArgs.Empty);
            if (ag() != null) ag().g(this);
        });
        aox(c);
    }

    /// <summary>Adds a handler told when the popup is answered.</summary>
    public void a(EventHandler handler) { answered += handler; }

    /// <summary>The text in the box.</summary>
    public string e() { return b.ai() ?? string.Empty; }

    /// <summary>Puts the typing focus in the box.</summary>
    public void d() { focused = true; }
}
