/*
 * Stand-in for the game's type zq (not the real game): the dialogue controller. It opens the
 * dialogue window over a talk (e89), shows its lines, and closes it with the talk's result (n2;
 * closing the window, ad(), closes the talk there). m_a is the conversation held and g who started
 * the talk.
 */
using System.Linq;

public class zq : TimelapseVertigo.Game.Controllers.LocaleSubInterfaceController<d49, e89>
{
    azm m_a;
    b0b g;
    e89 talk;
    ax8 speaker;
    string shown;

    public zq(azm model)
    {
        m_a = model;
    }

    /// <summary>The dialogue window, null while closed.</summary>
    public d49 h()
    {
        return c;
    }

    /// <summary>The talk being held.</summary>
    public e89 nw()
    {
        return talk;
    }

    /// <summary>
    /// Opens the window over a talk and shows its first line; the conversation's first actor is
    /// bound to the one talked to and speaks. False when there is no talk or it has nothing to say.
    /// </summary>
    public bool n1(e89 t)
    {
        if (t == null || t.at7() == null) return false;
        talk = t;
        m_a = t.d();
        g = t.h();
        speaker = m_a == null ? null : m_a.a().FirstOrDefault();
        if (speaker != null) speaker.a(t.e());
        c = new d49();
        c.a(t);
        m_b = y5.bmq;
        nz();
        return true;
    }

    /// <summary>Closes the window with the talk's result.</summary>
    public void n2(el5 result)
    {
        talk = null;
        g = null;
        speaker = null;
        shown = null;
        base.ad();
    }

    /// <summary>Closes the window: a talk held closes (n2), cancelled.</summary>
    public override void ad()
    {
        if (talk != null) n2(new el5(cku.Cancel));
        else base.ad();
    }

    /// <summary>Shows the talk's current line; when the talk has ended the window closes.</summary>
    public void nz()
    {
        var line = talk == null ? null : talk.at7();
        if (talk != null && line == null)
        {
            n2(new el5(cku.DialogResult_OK));
            return;
        }
        shown = line == null ? null : line.b();
        if (c != null) c.a();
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
