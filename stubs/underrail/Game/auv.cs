/*
 * Stand-in for the game's type auv (not the real game): an action queued on an entity's action
 * manager: n(elapsed, total) runs it for a frame and says whether it is done; v(manager) hands it
 * the manager that keeps it queued.
 */
using System;

public abstract class auv
{
    private cix manager;

    /// <summary>Runs the action for a frame; an action with nothing more to do is done at once.</summary>
    public virtual dc4 n(TimeSpan elapsed, TimeSpan total) { return dc4.Success; }

    /// <summary>The manager keeps the action queued.</summary>
    public virtual void v(cix queue) { manager = queue; }
}
