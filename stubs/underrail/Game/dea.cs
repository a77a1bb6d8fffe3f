/*
 * Stand-in for the game's type dea (not the real game): using an item; dt() is run once the use
 * is done.
 */
public class dea : a6k
{
    private bool done;

    public dea(ad5 action, object item) : base(action, item) { }

    /// <summary>The use is done.</summary>
    public void dt() { done = true; }
}
