/*
 * Stand-in for the game's type byh (not the real game): a step of an NPC's reaction (b64) that
 * acts once: after its first act it does nothing more.
 */
using System;

public class byh : b64
{
    private bool done;

    public byh(Func<TimeSpan, double, bool> condition, Action<TimeSpan, double> act) : base(condition, act) { }

    /// <summary>Acts, the first time only.</summary>
    public override void aci(TimeSpan elapsed, double scale)
    {
        if (done) return;
        done = true;
        base.aci(elapsed, scale);
    }
}
