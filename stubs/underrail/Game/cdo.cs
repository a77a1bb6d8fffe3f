/*
 * Stand-in for the game's type cdo (not the real game): a trigger leading out of the zone: the
 * zone and entry point it leads to, and the check that must pass for it to be used (c(), null
 * for none). A creature walking in travels there.
 */
using Microsoft.Xna.Framework;

public class cdo : ya
{
    private readonly string zone;
    private readonly string entry;
    private readonly dth condition;

    public cdo(Point location, esj size, string zone, string entry, dth condition) : base(location, size)
    {
        this.zone = zone;
        this.entry = entry;
        this.condition = condition;
    }

    /// <summary>The check that must pass, or null.</summary>
    public dth c() { return condition; }

    /// <summary>A creature walks in: it travels to the zone, when the check passes.</summary>
    public override void e(b0b who)
    {
        base.e(who);
        if (who is c5x && (condition == null || condition.jh(null))) a0l.a((c5x)who, new c2w(zone, entry), 0, null);
    }
}
