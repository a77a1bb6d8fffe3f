/*
 * Stand-in for the game's type fh (not the real game): a choice in an NPC's behaviour: its
 * branches (a, read by name) in order; f7() takes the first whose condition is absent or holds.
 */
using System.Collections.Generic;

public class fh : abg
{
    public List<arr> a = new List<arr>();

    public fh(e1k npc) : base(npc) { }

    /// <summary>The branch taken, or null when none qualifies.</summary>
    public abg f7()
    {
        foreach (var branch in a)
        {
            if (branch.b == null || branch.b(b())) return branch.a;
        }
        return null;
    }
}
