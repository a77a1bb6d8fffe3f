/*
 * Stand-in for the game's type b3w (not the real game): a bag view, the grid of cells showing one
 * bag's stacks; items dropped on it go into the bag.
 */
public class b3w : euz, ebk
{
    readonly dbi bag;

    public b3w(dbi bag)
    {
        this.bag = bag;
    }

    /// <summary>The bag shown.</summary>
    public dbi x()
    {
        return bag;
    }

    public dbi l()
    {
        return bag;
    }
}
