/*
 * Stand-in for the game's type ai8 (not the real game): a feat. Each feat is a subclass with a
 * name; it lists its requirements and the stats it gives, says where it is offered, and is told
 * when a character gains or loses it.
 */
using System.Collections.Generic;

public abstract class ai8
{
    readonly string name;

    protected ai8(string name)
    {
        this.name = name;
    }

    /// <summary>The feat's name.</summary>
    public string f()
    {
        return name;
    }

    /// <summary>The key of the feat's description in the game's text.</summary>
    public string wn()
    {
        return name + "Description";
    }

    /// <summary>The requirements a character must meet to pick it.</summary>
    public virtual List<brl> j0()
    {
        return new List<brl>();
    }

    /// <summary>The stats it gives a character.</summary>
    public virtual List<d3e> cy(efk character)
    {
        return new List<d3e>();
    }

    /// <summary>Told when a character gains the feat.</summary>
    public virtual void ar(efk character)
    {
    }

    /// <summary>Told when a character loses the feat.</summary>
    public virtual void @as(efk character)
    {
    }

    /// <summary>Whether the level-up screen offers it.</summary>
    public virtual bool ae6()
    {
        return true;
    }

    /// <summary>Whether it can be picked at all.</summary>
    public virtual bool c()
    {
        return true;
    }

    /// <summary>Whether it is shown in the feat list.</summary>
    public virtual bool aq()
    {
        return true;
    }

    /// <summary>Whether it is a veteran feat, offered only past the level cap.</summary>
    public virtual bool sq()
    {
        return false;
    }

    /// <summary>The expansion it needs; null for none.</summary>
    public virtual string au()
    {
        return null;
    }

    /// <summary>Whether mutants may take it.</summary>
    public virtual bool ap()
    {
        return true;
    }

    /// <summary>Whether the character meets every requirement; the first one failed comes back.</summary>
    public bool a(efk character, out brl failed)
    {
        failed = null;
        foreach (var requirement in j0() ?? new List<brl>())
        {
            if (requirement.MetBy(character)) continue;
            failed = requirement;
            return false;
        }
        return true;
    }
}
