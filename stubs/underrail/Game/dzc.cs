/*
 * Stand-in for the game's type dzc (not the real game): a dialogue node that says something: its
 * text and the effects it runs when it is reached.
 */
using System.Collections.Generic;

public class dzc : d55
{
    private string text;
    private readonly List<esc> effects = new List<esc>();

    public dzc(string name) : base(name) { }

    /// <summary>The text.</summary>
    public string g() { return text; }

    /// <summary>Sets the text.</summary>
    public void b(string value) { text = value; }

    /// <summary>The effects.</summary>
    public List<esc> e() { return effects; }
}
