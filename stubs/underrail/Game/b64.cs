/*
 * Stand-in for the game's type b64 (not the real game): a step of an NPC's reaction: the
 * condition it waits for (a, read by name; null for none), asked with acj, and what it does, run
 * by aci.
 */
using System;

public class b64
{
    private Func<TimeSpan, double, bool> a;
    private Action<TimeSpan, double> b;

    public b64() { }

    public b64(Func<TimeSpan, double, bool> condition, Action<TimeSpan, double> act)
    {
        a = condition;
        b = act;
    }

    /// <summary>Whether the step may act now (elapsed time, the time scale).</summary>
    public bool acj(TimeSpan elapsed, double scale)
    {
        return a == null || a(elapsed, scale);
    }

    /// <summary>Acts.</summary>
    public virtual void aci(TimeSpan elapsed, double scale)
    {
        if (b != null) b(elapsed, scale);
    }
}
