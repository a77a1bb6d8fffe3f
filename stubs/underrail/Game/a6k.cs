/*
 * Stand-in for the game's type a6k (not the real game): an activity a character carries out: the
 * action it serves vg(), the thing it works on fm(), and fr(elapsed, total) that runs it a frame.
 */
using System;

public abstract class a6k
{
    private readonly ad5 action;
    private readonly object subject;

    protected a6k() { }

    protected a6k(ad5 action, object subject)
    {
        this.action = action;
        this.subject = subject;
    }

    /// <summary>The action.</summary>
    public ad5 vg() { return action; }

    /// <summary>What the activity works on.</summary>
    public object fm() { return subject; }

    /// <summary>Runs the activity for a frame; one with nothing more to do is done at once.</summary>
    protected virtual dc4 fr(TimeSpan elapsed, TimeSpan total) { return dc4.Success; }
}
