/*
 * Stand-in for the game's type bap (not the real game): a requirement that one of the given skills
 * (by their stat types) is at least a value.
 */
using System;
using System.Linq;

public class bap : brl
{
    private readonly int minimum;
    private readonly Type[] skills;

    public bap(int minimum, Type[] skills)
    {
        this.minimum = minimum;
        this.skills = skills;
    }

    public override string ToString() { return string.Join(" or ", skills.Select(s => ((a1)Attribute.GetCustomAttribute(s, typeof(a1)))?.a() ?? s.Name)) + " " + minimum; }
}
