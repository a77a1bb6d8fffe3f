/*
 * Stand-in for the game's type ds (not the real game): the activity of disarming a trap; Works
 * hooks its frame (fr) by name. Its action (vg) names who disarms and the trap.
 */
using System;

public class ds : a6k
{
    public ds(ad5 action, object trap) : base(action, trap) { }

    /// <summary>A frame of the disarming: done at once in the stand-in. Public, as the trap's
    /// own code runs it (it hides the activity's frame).</summary>
    public new dc4 fr(TimeSpan elapsed, TimeSpan total) { return dc4.Success; }
}
