/*
 * Stand-in for the game's type e08 (not the real game): what is being dragged: c() is the thing
 * dragged (an item, or anything else).
 */
public class e08
{
    private readonly object dragged;

    public e08(object dragged)
    {
        this.dragged = dragged;
    }

    /// <summary>The thing dragged.</summary>
    public object c() { return dragged; }
}
