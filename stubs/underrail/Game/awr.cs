/*
 * Stand-in for the game's type awr (not the real game): a requirement that a base ability (by its
 * stat type) is at least a value.
 */
using System;

public class awr : brl
{
    private readonly Type ability;
    private readonly int minimum;

    public awr(Type ability, int minimum)
    {
        this.ability = ability;
        this.minimum = minimum;
    }

    public override bool MetBy(efk character)
    {
        var stat = System.Linq.Enumerable.FirstOrDefault(character.BaseAbilities, a => ability.IsInstanceOfType(a));
        return stat != null && stat.f() >= minimum;
    }

    public override string ToString() { return ability.Name + " " + minimum; }
}
