/*
 * Stand-in for the game's type euf (not the real game): combat rules: the AP cost of swapping
 * weapons, whether a weapon is a melee one (range 1), and the hit chance of a melee attack
 * (Dexterity against the target's Agility) and of a shot (Perception against the target's
 * Agility, times the light on the target, less 2% a tile of distance), each with the situation's
 * modifier added, then scaled and held between 0 and 1.
 */
using System;

public static class euf
{
    const int SwapCost = 10;

    /// <summary>The AP it costs the character to swap weapons.</summary>
    public static int h(efk who)
    {
        return SwapCost;
    }

    /// <summary>Whether the weapon is a melee weapon.</summary>
    public static bool b(bke weapon)
    {
        return weapon.ad() <= 1;
    }

    /// <summary>The hit chance of a melee attack.</summary>
    public static bg3 a(efk attacker, efk target, double modifier, double scale, object situation)
    {
        return new bg3 { a = Clamp((Odds(attacker, "Dexterity", target) + modifier) * scale) };
    }

    /// <summary>The hit chance of a shot from that distance, with that much light on the target.</summary>
    public static bg3 a(efk attacker, efk target, double distance, double light, bool inCombat, coh ammo, bool burst, double scale, double modifier, object situation, object cover)
    {
        return new bg3 { a = Clamp((Odds(attacker, "Perception", target) * light - 0.02 * distance + modifier) * scale) };
    }

    static double Odds(efk attacker, string ability, efk target)
    {
        double mine = attacker.BaseAbilities.a(ability).g(), theirs = target.BaseAbilities.a("Agility").g();
        return mine / (mine + theirs);
    }

    static double Clamp(double chance)
    {
        return Math.Max(0, Math.Min(1, chance));
    }
}
