/*
 * Stand-in for the game's type ds (not the real game): the activity of disarming a trap; Works
 * hooks its frame (fr) by name. Its action (vg) names who disarms and the trap: one who set it,
 * or whose Traps skill reaches its disarm difficulty (d), spends its charge.
 */
using System;

public class ds : a6k
{
    public ds(ad5 action, object trap) : base(action, trap) { }

    /// <summary>A frame of the disarming: done at once in the stand-in. Public, as the trap's
    /// own code runs it (it hides the activity's frame).</summary>
    public new dc4 fr(TimeSpan elapsed, TimeSpan total)
    {
        var who = vg() == null || vg().q() == null ? null : vg().q().GetAspect<amc>();
        var trap = fm() is c5x ? ((c5x)fm()).GetAspect<b4h>() as ed2 : null;
        if (who == null || who.aa() == null || trap == null) return dc4.Cancelled;
        if (trap.a() == who || who.aa().bn().Get<c0b>().g() >= trap.d) trap.e().a();
        return dc4.Success;
    }
}
