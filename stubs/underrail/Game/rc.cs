/*
 * Stand-in for the game's type rc (not the real game): a pickpocketing attempt: the thief d()
 * and the victim c(). a(coh) takes an item across, a() marks the thief caught.
 */
using System.Collections.Generic;

public class rc
{
    private readonly amc thief;
    private readonly amc victim;
    private readonly List<coh> taken = new List<coh>();
    private bool caught;

    public rc(amc thief, amc victim)
    {
        this.thief = thief;
        this.victim = victim;
    }

    /// <summary>The thief.</summary>
    public amc d() { return thief; }

    /// <summary>The victim.</summary>
    public amc c() { return victim; }

    /// <summary>An item is stolen.</summary>
    private void a(coh item) { taken.Add(item); }

    /// <summary>The thief is caught.</summary>
    private void a() { caught = true; }
}
