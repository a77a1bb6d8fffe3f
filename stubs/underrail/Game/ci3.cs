/*
 * Stand-in for the game's type ci3 (not the real game): the status screen (the HUD): its parts
 * (fields m_g .. m_u, w, x, read by name; the zoom label m_r and the zoom buttons w (out) and x
 * (in) are made with it), the world view (m_t, made with it), whether it shows r() and a(bool) to
 * show or hide it, k() / j() to open and close the console, a() to size the world view to the
 * HUD, the zoom buttons' handlers b / c, s(frames) to shake the world view and iv() drawing it
 * (laying the world view out again when the HUD's size changed, moved while it shakes). It is
 * made as large as the screen (tb.k0).
 */
using Microsoft.Xna.Framework;

public class ci3 : euz
{
    private euz m_g, m_h, m_i, m_p, m_j, m_k, m_l, m_m, m_n, m_o, m_q, m_r, m_v, m_u, w, x;
    private mv m_t;
    private bool shown = true;
    private bool console;
    private esj laidOut;
    private int shaking;

    /// <summary>The status screen over the world view, which fills it.</summary>
    public ci3(mv view)
    {
        d(bpo.GetService<tb>().k0());
        m_t = view;
        aox(view);
        m_r = new b5r(view.ap0());
        var zoomOut = new zt();
        zoomOut.c(c);
        w = zoomOut;
        var zoomIn = new zt();
        zoomIn.c(b);
        x = zoomIn;
        aox(m_r);
        aox(w);
        aox(x);
    }

    /// <summary>Whether the status screen shows.</summary>
    public bool r() { return shown; }

    /// <summary>Shows or hides the status screen.</summary>
    public void a(bool show) { shown = show; }

    /// <summary>Opens the console.</summary>
    public void k() { console = true; }

    /// <summary>Closes the console.</summary>
    public void j() { console = false; }

    /// <summary>Sizes the world view to the HUD, from the screen's corner.</summary>
    private void a()
    {
        laidOut = a3();
        m_t.d(laidOut);
        a2x.c(m_t);
        m_t.f();
    }

    /// <summary>The zoom-in button.</summary>
    private void b(object sender, b25 e)
    {
        var zoom = m_t.ap0();
        zoom.a(zoom.aq8() + 0.25f);
        m_t.y = zoom.aq8();
    }

    /// <summary>The zoom-out button.</summary>
    private void c(object sender, b25 e)
    {
        var zoom = m_t.ap0();
        zoom.a(zoom.aq8() - 0.25f);
        m_t.y = zoom.aq8();
    }

    /// <summary>Shakes the world view for some frames (a blast nearby).</summary>
    public void s(int frames) { shaking = frames; }

    /// <summary>Draws the HUD over the world view: the view is laid out again when the HUD's size
    /// changed, and moved a few pixels each frame while it shakes (back in place after).</summary>
    public override void iv(e6d time, cp9 context)
    {
        if (laidOut.c != a3().c || laidOut.d != a3().d) a();
        if (shaking > 0)
        {
            shaking--;
            m_t.Location = new Point(shaking % 2 == 0 ? 4 : -4, shaking % 3 == 0 ? 3 : -3);
        }
        else if (m_t.Location != Point.Zero)
        {
            m_t.Location = Point.Zero;
        }
        base.iv(time, context);
    }
}
