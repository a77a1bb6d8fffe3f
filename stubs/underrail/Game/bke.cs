/*
 * Stand-in for the game's type bke (not the real game): a weapon's definition: its damage ranges
 * l(), action points v(), critical chance ai() and damage y(), and the strength it needs i().
 */
using System.Collections.Generic;

public class bke : bk3
{
    private readonly List<a1q> damage = new List<a1q>();
    private int actionPoints;
    private double critChance;
    private double critDamage;
    private int minStrength;
    private double range = 1;

    /// <summary>The damage ranges (the list itself, edited in place).</summary>
    public List<a1q> l() { return damage; }

    /// <summary>The action points an attack costs.</summary>
    public int v() { return actionPoints; }

    public void a(int value) { actionPoints = value; }

    /// <summary>The critical chance.</summary>
    public double ai() { return critChance; }

    public void f(double value) { critChance = value; }

    /// <summary>The critical damage bonus.</summary>
    public double y() { return critDamage; }

    public void c(double value) { critDamage = value; }

    /// <summary>The strength needed.</summary>
    public int i() { return minStrength; }

    public void b(int value) { minStrength = value; }

    /// <summary>The range in tiles; 1 for a melee weapon.</summary>
    public double ad() { return range; }
}
