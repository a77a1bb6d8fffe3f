/*
 * Stand-in for the game's type b0e (not the real game): an aspect that is on or off (a door's
 * open state), with plain behaviour.
 */
public class b0e : bim
{
    private bool on;

    protected b0e() { }

    public b0e(c5x owner) : base(owner) { }

    /// <summary>Whether it is on (a door: open).</summary>
    public bool q() { return on; }

    /// <summary>Sets the state.</summary>
    public void d(bool value) { on = value; }

    /// <summary>Sets the state as a use of the object.</summary>
    public void b(bool value) { on = value; }
}
