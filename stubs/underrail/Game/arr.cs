/*
 * Stand-in for the game's type arr (not the real game): one branch of a choice in an NPC's
 * behaviour: the branch a, and the condition b it is taken under (null for always), asked with
 * the behaviour.
 */
using System;

public class arr
{
    public abg a;
    public Func<e1k, bool> b;

    public arr(abg branch, Func<e1k, bool> condition)
    {
        a = branch;
        b = condition;
    }
}
