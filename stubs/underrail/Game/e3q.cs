/*
 * Stand-in for the game's type e3q (not the real game): the player's sheet. It keeps the points
 * left to spend (fields m_c abilities, m_d skills, m_e feats, read by name), the studied oddities
 * (m_h), the experience and its system, and the blueprints the player knows. Creation (b()) and
 * each level (a()) grant points by the rules' numbers (aiy).
 */
using System;
using System.Collections.Generic;
using TimelapseVertigo.Rules.Characters;

public class e3q : Player
{
    private int m_c;
    private int m_d;
    private int m_e;
    private Dictionary<string, int> m_h = new Dictionary<string, int>();
    private int xp;
    private ExperienceSystem system;
    private readonly List<e3r> blueprints = new List<e3r>();

    public e3q(string id, string name) : base(id, name)
    {
        b();
    }

    /// <summary>Ability points left.</summary>
    public int g() { return m_c; }
    public void b(int value) { m_c = value; }

    /// <summary>Skill points left.</summary>
    public int h() { return m_d; }
    public void d(int value) { m_d = value; }

    /// <summary>Feat points left.</summary>
    public int j() { return m_e; }
    public void f(int value) { m_e = value; }

    /// <summary>The experience.</summary>
    public int i() { return xp; }

    /// <summary>The experience system.</summary>
    public ExperienceSystem e() { return system; }
    public void a(ExperienceSystem value) { system = value; }

    /// <summary>Gains experience; returns what was gained.</summary>
    public int c(int amount)
    {
        xp += amount;
        return amount;
    }

    /// <summary>The blueprints the player knows.</summary>
    public List<e3r> d() { return blueprints; }

    /// <summary>Learns the blueprint of this type (once).</summary>
    public void b(Type blueprintType)
    {
        if (blueprintType == null || blueprints.Exists(k => k.a() == blueprintType)) return;
        blueprints.Add(new e3r(blueprintType));
    }

    /// <summary>Levels up: the sheet goes up a level, which grants its points.</summary>
    public void k()
    {
        SetLevel(q() + 1);
        a();
    }

    /// <summary>The points of a new character.</summary>
    void b()
    {
        m_c = aiy.t;
        m_d = aiy.ak * aiy.ai;
        m_e = aiy.al;
    }

    /// <summary>The points the level reached grants.</summary>
    void a()
    {
        int level = q();
        if (level < aiy.bk && aiy.u > 0 && level % aiy.u == 0) m_c++;
        m_d += aiy.ai;
        if (aiy.am > 0 && level % aiy.am == 0) m_e++;
    }
}
