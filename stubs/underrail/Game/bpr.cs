/*
 * Stand-in for the game's type bpr (not the real game): one step of a walk: the mover (an aspect
 * of the walking entity) and the point the step goes to.
 */
using System;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Aspects;

public class bpr : auv
{
    private readonly Aspect<b0b> mover;
    private readonly Vector3 to;

    public bpr(Aspect<b0b> mover, Vector3 to)
    {
        this.mover = mover;
        this.to = to;
    }

    /// <summary>The mover.</summary>
    public Aspect<b0b> l() { return mover; }

    /// <summary>Where the step goes.</summary>
    public Vector3 f() { return to; }

    /// <summary>Runs the step for a frame.</summary>
    public override dc4 n(TimeSpan elapsed, TimeSpan total) { return fr(elapsed, total); }

    /// <summary>Takes the step: the walking entity arrives at the step's point.</summary>
    public dc4 fr(TimeSpan elapsed, TimeSpan total)
    {
        var entity = mover == null ? null : mover.a8();
        if (entity == null) return dc4.Cancelled;
        entity.acs(to);
        return dc4.Success;
    }
}
