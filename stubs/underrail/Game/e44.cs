/*
 * Stand-in for the game's type e44 (not the real game): the ability tab of the character screen,
 * open for a mode (d: a new character, a level-up, a look). a(sheet) builds one row (c3p) per base
 * ability; a new character's rows go down to the game's creation minimum (aiy.y), other rows to
 * the ability's current base.
 */
using System.Collections.Generic;

public class e44 : euz
{
    readonly List<c3p> m_a = new List<c3p>();
    readonly a9m mode;

    public e44(a9m mode)
    {
        this.mode = mode;
    }

    /// <summary>What the screen is open for.</summary>
    public a9m d()
    {
        return mode;
    }

    e3q sheet;

    /// <summary>Shows the sheet's abilities again.</summary>
    void a()
    {
        if (sheet != null) a(sheet);
    }

    /// <summary>Builds the rows for the sheet's abilities.</summary>
    public void a(e3q sheet)
    {
        this.sheet = sheet;
        m_a.Clear();
        foreach (var ability in sheet.BaseAbilities)
            m_a.Add(new c3p(ability, mode == a9m.Builder ? aiy.y : ability.f()));
    }
}
