/*
 * Stand-in for the game's type ix (not the real game): the scheduler that runs the queued
 * actions of the characters a little each tick.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ix : cix
{
    /// <summary>One queued action: the action, its priority, and whether it is cancelled.</summary>
    public class Queued
    {
        public auv a;
        public atp b;
        public bool c;

        public Queued(auv action, atp priority)
        {
            a = action;
            b = priority;
        }
    }

    readonly List<Queued> queue = new List<Queued>();

    /// <summary>Queues an action and hands it this scheduler.</summary>
    public override void g9(auv action, atp priority)
    {
        queue.Add(new Queued(action, priority));
        action.v(this);
    }

    public List<Queued> g8()
    {
        return queue;
    }

    /// <summary>
    /// One tick: every queued action that is not cancelled runs for the time that passed. A
    /// low-priority one leaves the queue once it is no longer busy, a medium one once it has
    /// succeeded; any other stays queued and is handed the scheduler again.
    /// </summary>
    public void a(TimeSpan elapsed, TimeSpan total)
    {
        foreach (var task in queue.ToList())
        {
            if (task.c) continue;
            var result = task.a.n(elapsed, total);
            if (result == dc4.Busy || task.c) continue;
            if (task.b == atp.Low || (result == dc4.Success && task.b == atp.Medium))
                queue.Remove(task);
            else
                task.a.v(this);
        }
    }
}
