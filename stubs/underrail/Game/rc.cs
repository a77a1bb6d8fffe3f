/*
 * Stand-in for the game's type rc (not the real game): a pickpocketing attempt: the thief d()
 * and the victim c(). b() tries the first stack the victim carries: the suspicion it draws (b87.a,
 * from the victim's Perception against the thief's Stealth) is the chance the thief is caught (a());
 * unnoticed, the stack goes across to the thief's bag (a(coh)).
 */
using System;
using System.Collections.Generic;
using System.Linq;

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

    static readonly Random dice = new Random();

    /// <summary>The attempt.</summary>
    internal void b()
    {
        efk from = victim.aa(), to = thief.aa();
        var item = from == null || to == null ? null : from.m().z2().FirstOrDefault();
        if (item == null) return;
        double odds = (from.BaseAbilities.a("Perception").g() * 10 - to.bn().Get<a2n>().g()) / 100.0;
        if (dice.NextDouble() < b87.a(to, from, item, Math.Max(0, Math.Min(1, odds)))) a();
        else a(item);
    }

    /// <summary>An item is stolen: it leaves the victim's bag for the thief's.</summary>
    private void a(coh item)
    {
        victim.aa().m().z5(item);
        thief.aa().m().z3(item, true);
        taken.Add(item);
    }

    /// <summary>The thief is caught.</summary>
    private void a() { caught = true; }
}
