/*
 * Stand-in for the game's type b5r (not the real game): the label showing the world view's zoom
 * in percent; iv() takes the zoom (aq8) as it draws.
 */
using System;

public class b5r : euz
{
    private readonly c5m zoom;
    private string text;

    public b5r(c5m zoom)
    {
        this.zoom = zoom;
    }

    /// <summary>Draws the label: the zoom in percent.</summary>
    public override void iv(e6d time, cp9 context)
    {
        text = (int)Math.Round(zoom.aq8() * 100) + "%";
        base.iv(time, context);
    }
}
