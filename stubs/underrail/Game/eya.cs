/*
 * Stand-in for the game's type eya (not the real game): an armor item's definition: its
 * resistances (i()) and its armor penalty as a fraction (h(), set with b(double)).
 */
using System.Collections.Generic;

public class eya : bk3
{
    private readonly List<du2> resistances = new List<du2>();
    private double penalty;

    /// <summary>The resistances, one per damage type.</summary>
    public List<du2> i() { return resistances; }

    /// <summary>The armor penalty, as a fraction.</summary>
    public double h() { return penalty; }

    public void b(double value) { penalty = value; }
}
