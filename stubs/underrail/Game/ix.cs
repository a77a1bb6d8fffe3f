/*
 * Stand-in for the game's type ix (not the real game): the scheduler that runs the queued
 * actions of the characters a little each tick.
 */
using System;
using System.Collections.Generic;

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

    /// <summary>Queues an action.</summary>
    public override void g9(auv action, atp priority)
    {
        queue.Add(new Queued(action, priority));
    }

    public List<Queued> g8()
    {
        return queue;
    }

    /// <summary>One tick: every queued action runs for the time that passed.</summary>
    public void a(TimeSpan total, TimeSpan elapsed)
    {
    }
}
