/*
 * Stand-in for the game's type c5h (not the real game): a slider, a value control with a thumb
 * (h()) that is dragged along it.
 */
public class c5h : cs9
{
    private readonly euz thumb = new euz();

    public c5h()
    {
        aox(thumb);
    }

    /// <summary>The thumb.</summary>
    public euz h() { return thumb; }
}
