/*
 * Stand-in for the game's type c7 (not the real game): the step of a throw's sequence (an action,
 * auv) where the thrown thing lands on an entity; run, it lands and is done.
 */
using System;

public class c7 : auv
{
    readonly b0b target;
    bool landed;

    public c7(b0b target)
    {
        this.target = target;
    }

    /// <summary>Lands the thrown thing, once.</summary>
    public override dc4 n(TimeSpan elapsed, TimeSpan total)
    {
        if (!landed) a();
        return dc4.Success;
    }

    /// <summary>The thrown thing lands.</summary>
    void a()
    {
        landed = true;
    }

    /// <summary>The entity it lands on.</summary>
    b0b b()
    {
        return target;
    }
}
