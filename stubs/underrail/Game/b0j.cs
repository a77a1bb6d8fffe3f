/*
 * Stand-in for the game's type b0j (not the real game): a trigger leading to another area of the
 * same zone: the area's name and the point it arrives at, and the check that must pass for it
 * to be used (a(), null for none). A creature walking in moves there.
 */
using Microsoft.Xna.Framework;

public class b0j : ya
{
    private readonly string area;
    private readonly Vector3 at;
    private readonly dth condition;

    public b0j(Point location, esj size, string area, Vector3 at, dth condition) : base(location, size)
    {
        this.area = area;
        this.at = at;
        this.condition = condition;
    }

    /// <summary>The check that must pass, or null.</summary>
    public dth a() { return condition; }

    /// <summary>A creature walks in: it moves to the other area, when the check passes.</summary>
    public override void e(b0b who)
    {
        base.e(who);
        var creature = who as c5x;
        var here = who.ag();
        if (creature == null || here == null || here.i() == null || (condition != null && !condition.jh(null))) return;
        var there = here.i().j().Find(x => x.Name == area);
        if (there != null) a0l.a(creature, there, at, null, false);
    }
}
