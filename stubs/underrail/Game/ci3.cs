/*
 * Stand-in for the game's type ci3 (not the real game): the status screen (the HUD): its parts
 * (fields m_g .. m_u, w, x, read by name), the world view (m_t, made with it), whether it shows r() and a(bool)
 * to show or hide it, k() / j() to open and close the console, a() to size the world view and the
 * zoom buttons' handlers b / c.
 */
public class ci3 : euz
{
    private euz m_g, m_h, m_i, m_p, m_j, m_k, m_l, m_m, m_n, m_o, m_q, m_r, m_v, m_u, w, x;
    private euz m_t;
    private bool shown = true;
    private bool console;
    private int zoomSteps;

    /// <summary>The status screen over the world view, which fills it.</summary>
    public ci3(a7m view)
    {
        m_t = view;
        aox(view);
    }

    /// <summary>Whether the status screen shows.</summary>
    public bool r() { return shown; }

    /// <summary>Shows or hides the status screen.</summary>
    public void a(bool show) { shown = show; }

    /// <summary>Opens the console.</summary>
    public void k() { console = true; }

    /// <summary>Closes the console.</summary>
    public void j() { console = false; }

    /// <summary>Sizes the world view to the screen.</summary>
    private void a() { }

    /// <summary>The zoom-in button.</summary>
    private void b(object sender, b25 e) { zoomSteps++; }

    /// <summary>The zoom-out button.</summary>
    private void c(object sender, b25 e) { zoomSteps--; }
}
