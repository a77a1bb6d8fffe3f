/*
 * Stand-in for the game's type mv (not the real game): a small view of an area's map (a dnn) made
 * over the level being played (li.ka()). Whether it answers the mouse is its field w; the mouse
 * wheel zooms it through its own zoom (c5m).
 */
public class mv : dnn
{
    /// <summary>Whether the view answers the mouse (hover, outlines).</summary>
    public bool w = true;

    private readonly object level;
    private readonly c5m zoom = new c5m();

    public mv(object level)
    {
        this.level = level;
    }

    /// <summary>The wheel zooms in (up) or out (down) by a step.</summary>
    protected override void it(object sender, b25 e)
    {
        base.it(sender, e);
        zoom.uo(e.c() > 0 ? 0.1f : -0.1f);
        y = zoom.aq8();
    }
}
