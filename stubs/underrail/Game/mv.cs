/*
 * Stand-in for the game's type mv (not the real game): the world view the player uses (an a7m:
 * the HUD's world view, and the small area views made over the level being played, li.ka()).
 * Whether it answers the mouse is its field w; the mouse wheel zooms it through its own zoom
 * (c5m, ap0()).
 */
public class mv : a7m
{
    /// <summary>Whether the view answers the mouse (hover, outlines).</summary>
    public bool w = true;

    private readonly object level;
    private readonly c5m zoom = new c5m();

    public mv(object level)
    {
        this.level = level;
    }

    /// <summary>The view's zoom.</summary>
    public c5m ap0() { return zoom; }

    /// <summary>The wheel zooms in (up) or out (down) by a step.</summary>
    protected override void it(object sender, b25 e)
    {
        base.it(sender, e);
        zoom.uo(e.c() > 0 ? 0.1f : -0.1f);
        y = zoom.aq8();
    }
}
