/*
 * Stand-in for the game's type em1 (not the real game): a walk: the course (a qy of steps) an
 * entity follows to where it was sent, run as the walk's one step. It is the order the entity
 * carries out (its ny) until it ends; it ends too once another order takes its place.
 */
using System;
using System.Collections.Generic;

public class em1 : qy
{
    private readonly qy course;
    private readonly ny orders;

    public em1(qy course, ny orders) : base(new List<auv> { course })
    {
        this.course = course;
        this.orders = orders;
    }

    /// <summary>Walks on for a frame; once done, the entity carries out no order.</summary>
    public override dc4 n(TimeSpan elapsed, TimeSpan total)
    {
        if (orders != null && orders.a() != this) return dc4.Cancelled;
        var result = base.n(elapsed, total);
        if (result != dc4.Busy && orders != null) orders.a(null);
        return result;
    }
}
