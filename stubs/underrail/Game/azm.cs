/*
 * Stand-in for the game's type azm (not the real game): a conversation. It has a name, the
 * actors taking part, its start node, whether Escape may close it and whether it pauses the game.
 */
using System.Collections.Generic;

public class azm
{
    private readonly string name;
    private readonly List<ax8> actors = new List<ax8>();
    private d55 start;
    private bool cancellable;
    private readonly bool pauses;

    public azm(string name, bool pauses = false)
    {
        this.name = name;
        this.pauses = pauses;
    }

    /// <summary>The conversation's name.</summary>
    public string e() { return name; }

    /// <summary>The actors taking part.</summary>
    public List<ax8> a() { return actors; }

    /// <summary>Sets the start node.</summary>
    public void a(d55 node) { start = node; }

    /// <summary>The start node.</summary>
    public d55 b() { return start; }

    /// <summary>Sets whether Escape may close the conversation.</summary>
    public void b(bool value) { cancellable = value; }

    /// <summary>Whether Escape may close the conversation.</summary>
    public bool c() { return cancellable; }

    /// <summary>Whether the conversation pauses the game.</summary>
    public bool g() { return pauses; }
}
