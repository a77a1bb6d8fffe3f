/*
 * Stand-in for the game's type bpr (not the real game): one step of a walk: the mover (the
 * walking entity's body aspect, a6p) and the point the step goes to. A step takes a tenth of a
 * second; in a fight it is taken only on the walker's turn and costs a movement point (an action
 * point once those are spent), and the walk stops when the turn is over or the points are.
 */
using System;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Aspects;

public class bpr : auv
{
    // How long a step takes, in seconds.
    const double StepTime = 0.1;

    private readonly Aspect<b0b> mover;
    private readonly Vector3 to;
    private double walked;

    public bpr(Aspect<b0b> mover, Vector3 to)
    {
        this.mover = mover;
        this.to = to;
    }

    /// <summary>The mover.</summary>
    public Aspect<b0b> l() { return mover; }

    /// <summary>Where the step goes.</summary>
    public Vector3 f() { return to; }

    /// <summary>Runs the step for a frame: busy until the step's time has passed.</summary>
    public override dc4 n(TimeSpan elapsed, TimeSpan total)
    {
        walked += elapsed.TotalSeconds;
        return walked < StepTime ? dc4.Busy : fr(elapsed, total);
    }

    /// <summary>Takes the step: the walking entity arrives at the step's point, on its tile.</summary>
    public dc4 fr(TimeSpan elapsed, TimeSpan total)
    {
        var entity = mover == null ? null : mover.a8() as c5x;
        if (entity == null || !Paid(entity)) return dc4.Cancelled;
        var area = entity.ag();
        entity.an();
        entity.acs(to);
        if (area != null) area.a(entity);
        return dc4.Success;
    }

    /// <summary>Whether the step may be taken: always outside a fight; in one, on the walker's
    /// turn, for a point.</summary>
    private static bool Paid(c5x entity)
    {
        var fight = bpo.GetService<d02>() as crp;
        var character = entity.GetAspect<amc>();
        var record = fight == null || !fight.ahg() || character == null ? null : fight.ahu(character.aa());
        if (record == null) return true;
        if (record != fight.ahe()) return false;
        if (record.d >= 1) record.d -= 1;
        else if (record.c >= 1) record.c -= 1;
        else return false;
        return true;
    }
}
