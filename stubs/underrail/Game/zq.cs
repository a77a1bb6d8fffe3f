/*
 * Stand-in for the game's type zq (not the real game): the dialogue controller. It opens the
 * dialogue window over a talk (e89), shows its lines, and closes it with the talk's result.
 */
public class zq : TimelapseVertigo.Game.Controllers.LocaleSubInterfaceController<d49, e89>
{
    azm m_a;
    b0b g;
    e89 talk;
    d49 window;
    ax8 speaker;
    string shown;

    public zq(azm model)
    {
        m_a = model;
    }

    /// <summary>The dialogue window, null while closed.</summary>
    public d49 h()
    {
        return window;
    }

    /// <summary>The talk being held.</summary>
    public e89 nw()
    {
        return talk;
    }

    /// <summary>Opens the window over a talk; false when there is no talk.</summary>
    public bool n1(e89 t)
    {
        if (t == null) return false;
        talk = t;
        window = new d49();
        b = y5.bmq;
        return true;
    }

    /// <summary>Closes the window with the talk's result.</summary>
    public void n2(el5 result)
    {
        talk = null;
        window = null;
        speaker = null;
        shown = null;
        ad();
    }

    /// <summary>Shows the talk's current line.</summary>
    public void nz()
    {
    }

    /// <summary>Who speaks the line shown.</summary>
    public ax8 nt()
    {
        return speaker;
    }

    /// <summary>The text of the line shown; null before one is shown.</summary>
    public string nx()
    {
        return shown;
    }
}
