/*
 * Stand-in for the game's type cp (not the real game): carries out a made-ready ability (eu7) for
 * a character: the use (an a62 of the ability, its user and its target), done at once (dea).
 * a() uses it as it is; b() first asks it whether it can be used now, refuses (null) when not,
 * and otherwise goes on through a(). An item whose use is a throw (its tag "throw") is thrown
 * first: the throw (ekm) queues its flight with a scheduler of its own, which runs it at once.
 * An attack (Attack) strikes the target creature, picking a pocket (eag) is a theft attempt (rc) on
 * it, disarming (bb3) runs the disarming activity (ds) on the trap.
 */
using System;

public static class cp
{
    /// <summary>Uses the ability (through its item, if any) on the target.</summary>
    public static ad5 a(eu7 ability, c5x user, object target)
    {
        return Use(ability, user, target);
    }

    /// <summary>The character acts: the ability on the target; null when it can't be used now.</summary>
    public static ad5 b(eu7 ability, c5x user, object target)
    {
        if (!ability.yw()) return null;
        return a(ability, user, target);
    }

    static ad5 Use(eu7 ability, c5x user, object target)
    {
        var use = new a62(ability, user, target);
        var actor = user == null ? null : user.GetAspect<amc>();
        var other = target is c5x ? ((c5x)target).GetAspect<amc>() : null;
        if (ability.p() is Attack && actor != null && other != null) actor.b(other);
        else if (ability.p() is eag && actor != null && other != null) new rc(actor, other).b();
        else if (ability.p() is bb3 && target is c5x) new ds(use, target).fr(TimeSpan.Zero, TimeSpan.Zero);
        var tag = ability.p() as ItemAbility;
        if (tag != null && tag.UseTag == "throw")
        {
            var flight = new ix();
            new ekm(use, ability.b9(), flight).a();
            flight.a(TimeSpan.Zero, TimeSpan.Zero);
        }
        new dea(use, ability.b9()).dt();
        return use;
    }
}
