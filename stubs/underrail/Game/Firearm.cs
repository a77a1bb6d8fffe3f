/*
 * Stand-in for the game's Firearm (not the real game): a gun stack (a weapon, cd1), which holds the rounds
 * loaded in its magazine.
 */
using System.Collections.Generic;
using System.Linq;

public class Firearm : cd1
{
    public Firearm(bk3 definition) : base(definition) { }

    /// <summary>The rounds loaded.</summary>
    public List<coh> Ammunition { get; } = new List<coh>();

    /// <summary>The round loaded: the first in the magazine, or null when it is empty.</summary>
    public override coh a() => Ammunition.FirstOrDefault();
}
