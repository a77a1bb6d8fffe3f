/*
 * Stand-in for the game's type ale (not the real game): the movement aspect of a creature's
 * entity. It takes walking orders: to a tile (a), to an exit on a tile (a(tile, exit)) or up to a
 * thing within reach (b). An order becomes a walk (em1): a course of one step a tile (bpr) from
 * where the creature stands, straight toward the tile, stopping within the distance asked. The
 * walk is the order the creature carries out (ny) and the game's action scheduler (the cix
 * service) runs it; a new order ends the walk before it. Through an exit, the creature that
 * arrives walks into the exit's trigger; up to a usable thing, it uses the thing once there.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class ale : Ouroboros.Common.Aspects.Aspect<c5x>
{
    private ak1 destination;
    private ya exit;
    private c5x used;
    private double within;

    public ale(c5x owner) : base(owner) { }

    /// <summary>Orders a walk to the tile, to stop within so many tiles of it; the tile walked
    /// to, or null when there is none.</summary>
    public ak1 a(ak1 tile, double stopWithin, int speed, int reserve, bool run)
    {
        if (tile == null) return null;
        destination = tile;
        within = stopWithin;
        exit = null;
        Walk();
        return tile;
    }

    /// <summary>Orders a walk to the tile and out through the exit on it.</summary>
    public ak1 a(ak1 tile, ya through)
    {
        if (tile == null) return null;
        destination = tile;
        within = 0;
        exit = through;
        Walk();
        return tile;
    }

    /// <summary>Orders a walk up to a thing, to stop within reach of it and use it; the tile walked
    /// to, or null when the thing stands on none.</summary>
    public ak1 b(c5x target, float reach, int speed, bool adjacent, object then)
    {
        aud area = target == null ? null : target.ag();
        var at = target == null ? default(Microsoft.Xna.Framework.Vector3) : target.aj();
        ak1 tile = area == null ? null : area.b((int)at.X, (int)at.Y);
        if (tile == null) return null;
        destination = tile;
        within = adjacent ? 1 : reach;
        exit = null;
        used = target;
        Walk();
        used = null;
        return tile;
    }

    /// <summary>The walk to the destination: the course's steps, given to the creature as its
    /// order and to the scheduler to run.</summary>
    private void Walk()
    {
        var body = a8();
        var orders = body.GetAspect<ny>();
        var steps = new List<auv>();
        Vector3 at = body.aj();
        Point to = destination.n();
        int x = (int)Math.Floor(at.X), y = (int)Math.Floor(at.Y);
        while (Math.Max(Math.Abs(to.X - x), Math.Abs(to.Y - y)) > within)
        {
            x += Math.Sign(to.X - x);
            y += Math.Sign(to.Y - y);
            steps.Add(new bpr(body.GetAspect<a6p>(), new Vector3(x, y, at.Z)));
        }
        if (exit != null) steps.Add(new ExitStep(this, exit));
        if (used != null && used.GetAspect<bim>() != null) steps.Add(new UseStep(body, used.GetAspect<bim>()));
        var walk = new em1(new qy(steps), orders);
        if (orders != null) orders.a(walk);
        var scheduler = bpo.GetService<cix>();
        if (scheduler != null) scheduler.g9(walk, atp.Low);
    }

    /// <summary>The last step through an exit: the creature walks into its trigger.</summary>
    private sealed class ExitStep : auv
    {
        private readonly ale mover;
        private readonly ya trigger;

        public ExitStep(ale mover, ya trigger)
        {
            this.mover = mover;
            this.trigger = trigger;
        }

        public override dc4 n(TimeSpan elapsed, TimeSpan total)
        {
            trigger.e(mover.a8());
            return dc4.Success;
        }
    }

    /// <summary>The last step up to a usable thing: the creature uses it.</summary>
    private sealed class UseStep : auv
    {
        private readonly c5x user;
        private readonly bim thing;

        public UseStep(c5x user, bim thing)
        {
            this.user = user;
            this.thing = thing;
        }

        public override dc4 n(TimeSpan elapsed, TimeSpan total)
        {
            thing.a(user, null, user.o(), false);
            return dc4.Success;
        }
    }
}
