/*
 * Stand-in for the game's type ad7 (not the real game): a line an NPC says in a dialogue: who
 * says it b(), to whom c(), and the player's options a() that answer it.
 */
using System.Collections.Generic;

public class ad7 : dzc
{
    private ax8 speaker;
    private ax8 listener;
    private readonly List<atr> options = new List<atr>();

    public ad7(string name) : base(name) { }

    /// <summary>The options that answer the line.</summary>
    public List<atr> a() { return options; }

    /// <summary>Who says the line.</summary>
    public ax8 b() { return speaker; }

    public void b(ax8 value) { speaker = value; }

    /// <summary>Whom the line is said to.</summary>
    public ax8 c() { return listener; }

    public void a(ax8 value) { listener = value; }
}
