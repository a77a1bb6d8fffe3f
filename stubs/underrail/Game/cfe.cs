/*
 * Stand-in for the game's type cfe (not the real game): the outcome of one craft: whether it
 * worked (d), the items made (field a, on the base type cfeMade, since a C# type cannot have a
 * field and methods both named a), the components left over (c), and the skills the craft asked
 * for (a(), checked against a character by a(efk)).
 */
using System.Collections.Generic;

public class cfe : cfeMade
{
    public bool d;
    public Dictionary<string, coh> c;
    private readonly Dictionary<string, int> needs;

    public cfe(bool done, List<coh> made, Dictionary<string, coh> left, Dictionary<string, int> needs)
    {
        d = done;
        base.a = made;
        c = left;
        this.needs = needs;
    }

    /// <summary>The skill levels the craft needs, by skill name.</summary>
    public new Dictionary<string, int> a() { return needs; }

    /// <summary>Whether the character has every skill the craft needs.</summary>
    public bool a(efk who)
    {
        foreach (var need in needs)
        {
            var skill = who.bn().a(need.Key);
            if (skill == null || skill.g() < need.Value) return false;
        }
        return true;
    }
}

/// <summary>The field half of cfe: the items the craft made.</summary>
public class cfeMade
{
    public List<coh> a;
}
