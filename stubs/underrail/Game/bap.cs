/*
 * Stand-in for the game's type bap (not the real game): a requirement that the base of one of the
 * given skills (by their stat types) is at least a value.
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

    public override bool MetBy(efk character)
    {
        return character.bn().Any(s => skills.Any(t => t.IsInstanceOfType(s)) && s.f() >= minimum);
    }

    public override string ToString() { return string.Join(" or ", skills.Select(s => ((a1)Attribute.GetCustomAttribute(s, typeof(a1)))?.a() ?? s.Name)) + " " + minimum; }
}
