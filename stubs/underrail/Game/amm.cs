/*
 * Stand-in for the game's type amm (not the real game): a window that closes with a result (OK,
 * Cancel...), as the level-up and creation screens do.
 */
public class amm : euz
{
    cku result;
    bool closed;

    /// <summary>Closes the window with this result.</summary>
    protected void a(cku r)
    {
        result = r;
        z();
    }

    /// <summary>Closes the window.</summary>
    public void z()
    {
        closed = true;
    }
}
