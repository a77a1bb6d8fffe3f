/*
 * Stand-in for the game's type ekm (not the real game): the activity of throwing an item; when it
 * runs it queues the throw's sequence (its flight, a c7 landing on the target) with the
 * scheduler, and is done.
 */
using System;
using System.Collections.Generic;

public class ekm : a6k
{
    readonly cix scheduler;

    public ekm(ad5 action, object item, cix scheduler) : base(action, item)
    {
        this.scheduler = scheduler;
    }

    /// <summary>Throws: runs the activity.</summary>
    public void a()
    {
        fr(TimeSpan.Zero, TimeSpan.Zero);
    }

    /// <summary>Queues the throw's sequence, landing on the action's target.</summary>
    protected override dc4 fr(TimeSpan elapsed, TimeSpan total)
    {
        var flight = new qy(new List<auv> { new c7(vg() == null ? null : vg().h() as b0b) });
        scheduler.g9(flight, atp.Medium);
        return dc4.Success;
    }
}
