/*
 * Stand-in for the game's type qy (not the real game): an action made of steps run one after the
 * other (a walk's course, a throw's flight); ad() is the steps, aa() the one running.
 */
using System;
using System.Collections.Generic;

public class qy : auv
{
    private readonly List<auv> steps;
    private int at;

    public qy(List<auv> steps)
    {
        this.steps = steps ?? new List<auv>();
    }

    /// <summary>The steps.</summary>
    public List<auv> ad() { return steps; }

    /// <summary>The step running now, or null when all are done.</summary>
    public auv aa() { return at < steps.Count ? steps[at] : null; }

    /// <summary>Runs the steps in order; busy while a step is.</summary>
    public override dc4 n(TimeSpan elapsed, TimeSpan total)
    {
        while (at < steps.Count)
        {
            var result = steps[at].n(elapsed, total);
            if (result == dc4.Busy) return dc4.Busy;
            if (result == dc4.Cancelled) return dc4.Cancelled;
            at++;
        }
        return dc4.Success;
    }
}
