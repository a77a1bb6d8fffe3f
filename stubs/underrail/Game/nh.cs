/*
 * Stand-in for the game's type nh (not the real game): reloading a weapon; field a is the mode
 * (0 the character's own weapon, 2 the target as the weapon, otherwise fm() with the target as
 * ammunition).
 */
using System;

public class nh : a6k
{
    private int a;

    public nh(ad5 action, object weapon, int mode) : base(action, weapon) { a = mode; }

    /// <summary>Reloads: done in the frame it runs.</summary>
    protected override dc4 fr(TimeSpan elapsed, TimeSpan total) { return dc4.Success; }
}
