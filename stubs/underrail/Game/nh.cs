/*
 * Stand-in for the game's type nh (not the real game): reloading a weapon; field a is the mode
 * (0 the character's own weapon, 2 the target as the weapon, otherwise fm() with the target as
 * ammunition). The target is the ammunition stack of the action's item (vg().e().b9()).
 */
using System;

public class nh : a6k
{
    private int a;

    public nh(ad5 action, object weapon, int mode) : base(action, weapon) { a = mode; }

    /// <summary>Reloads: runs the activity.</summary>
    public dc4 b() { return fr(TimeSpan.Zero, TimeSpan.Zero); }

    /// <summary>Reloads: the ammunition leaves the user's bag for the weapon, done in the frame it runs.</summary>
    protected override dc4 fr(TimeSpan elapsed, TimeSpan total)
    {
        var sheet = vg().q().GetAspect<amc>().aa();
        var weapon = (a == 0 ? sheet.u().u() : fm()) as Firearm;
        var ammo = vg().e().b9() as coh;
        if (weapon == null || ammo == null) return dc4.Cancelled;
        sheet.m().z5(ammo);
        weapon.Ammunition.Add(ammo);
        return dc4.Success;
    }
}
