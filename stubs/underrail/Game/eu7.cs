/*
 * Stand-in for the game's type eu7 (not the real game): an ability made ready for use by an actor
 * (av), with the checks behind yw(): there is an ability (t), its item allows the use (r) and its
 * cooldown has run out (x).
 */
public class eu7 : av
{
    private int m_cooldown;

    public eu7(c3n ability, object item) : base(ability, item) { }

    /// <summary>Whether there is an ability to use.</summary>
    public bool t()
    {
        return p() != null;
    }

    /// <summary>Whether the use is allowed: no item is needed, or the item is a game item.</summary>
    public bool r()
    {
        return b9() == null || b9() is coh;
    }

    /// <summary>Whether the cooldown has run out.</summary>
    public bool x()
    {
        return m_cooldown <= 0;
    }

    /// <summary>Starts a cooldown of so many turns.</summary>
    public void a(int turns)
    {
        m_cooldown = turns;
    }

    public override bool yw()
    {
        return t() && r() && x();
    }
}
