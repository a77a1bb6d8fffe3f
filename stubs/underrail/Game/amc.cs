/*
 * Stand-in for the game's type amc (not the real game): the character aspect of a creature's
 * entity. It reaches the creature's sheet (efk) through a provider, knows whether the creature is
 * the player, and carries the creature's own acts: experience, death, the trap scan and attacks.
 */
using System.Collections.Generic;

public class amc : Ouroboros.Common.Aspects.Aspect<c5x>
{
    Ouroboros.Common.IProvider<efk> m_m;
    bool player;

    public amc(c5x owner, Ouroboros.Common.IProvider<efk> sheet) : base(owner)
    {
        m_m = sheet;
    }

    /// <summary>The creature's sheet, as the provider hands it out now.</summary>
    public efk aa()
    {
        return m_m == null ? null : m_m.Value;
    }

    /// <summary>Whether this creature is the player.</summary>
    public bool @as()
    {
        return player;
    }

    public void h(bool isPlayer)
    {
        player = isPlayer;
    }

    /// <summary>Gives the creature experience, for a reason shown in the log.</summary>
    public void a(int amount, string reason)
    {
        var sheet = aa() as e3q;
        if (sheet != null) sheet.c(amount);
    }

    /// <summary>Kills the creature; the blow is null for a scripted death.</summary>
    public void a(cwt blow, bool quiet)
    {
        var sheet = aa();
        if (sheet != null && !sheet.p()) sheet.a(blow, null, quiet);
    }

    /// <summary>The creature looks for traps on these tiles.</summary>
    public void a(List<ak1> tiles)
    {
    }

    /// <summary>Attacks another creature; the blow made, or null when none could be made.</summary>
    public cwt b(amc target)
    {
        return target == null ? null : new cwt();
    }
}
