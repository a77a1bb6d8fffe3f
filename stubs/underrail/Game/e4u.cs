/*
 * Stand-in for the game's type e4u (not the real game): a popup that asks for a line of text: its
 * text box (field b), its OK button (field c), the answer e(), a(handler) to be told when it is
 * answered and d() to put the typing focus in the box.
 */
using System;

public class e4u : euz
{
    public c68 b = new c68();
    public dak c;
    private readonly string text;
    private EventHandler answered;
    private bool focused;

    public e4u(string initial) { text = initial; }

    /// <summary>Adds a handler told when the popup is answered.</summary>
    public void a(EventHandler handler) { answered += handler; }

    /// <summary>The text in the box.</summary>
    public string e() { return text; }

    /// <summary>Puts the typing focus in the box.</summary>
    public void d() { focused = true; }
}
