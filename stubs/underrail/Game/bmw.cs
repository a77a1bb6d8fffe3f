/*
 * Stand-in for the game's type bmw (not the real game): the quest log: the quests under way (c()),
 * completed (a()) and failed (b()), each a list of entries (eza).
 */
using System.Collections.Generic;

public class bmw
{
    private readonly List<eza> active = new List<eza>();
    private readonly List<eza> completed = new List<eza>();
    private readonly List<eza> failed = new List<eza>();

    /// <summary>The quests under way.</summary>
    public List<eza> c() { return active; }

    /// <summary>The completed quests.</summary>
    public List<eza> a() { return completed; }

    /// <summary>The failed quests.</summary>
    public List<eza> b() { return failed; }
}
