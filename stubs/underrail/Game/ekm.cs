/*
 * Stand-in for the game's type ekm (not the real game): the activity of throwing an item; each
 * tick it queues the throw's sequence with the scheduler.
 */
using System;

public class ekm : a6k
{
    protected dc4 fr(TimeSpan total, TimeSpan elapsed)
    {
        return default(dc4);
    }
}
