/*
 * Stand-in for the game's type dh5 (not the real game): the skill tab of the character screen:
 * one value a skill of the sheet, shown again by a().
 */
using System.Collections.Generic;

public class dh5 : euz
{
    readonly e3q sheet;
    readonly List<KeyValuePair<string, int>> m_a = new List<KeyValuePair<string, int>>();

    public dh5(e3q sheet)
    {
        this.sheet = sheet;
        a();
    }

    /// <summary>Shows the sheet's skills again.</summary>
    void a()
    {
        m_a.Clear();
        foreach (var skill in sheet.bn())
            m_a.Add(new KeyValuePair<string, int>(skill.fh(), skill.f()));
    }
}
