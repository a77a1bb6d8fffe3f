/*
 * Stand-in for the game's type csn (not the real game): a skill: a named value (Stat<int>: base f,
 * effective g, a(v) sets the base) with its key (fh), the expansion it needs (j6, null for none),
 * the abilities that feed it (fi) and the skills that lend it synergy (fj). csn.a(level) is the
 * cap on a skill's base at a level; the game has it beside the instance a(v), which C# can't
 * declare, so it is written as Cap and named a by the build ([GameName]).
 */
using System;
using System.Collections.Generic;
using TimelapseVertigo.Rules.Characters;

public class csn : Stat<int>
{
    private readonly string expansion;

    public csn(string name, int value, string expansion = null) : base(name, value)
    {
        this.expansion = expansion;
    }

    /// <summary>The skill's key.</summary>
    public string fh() { return d(); }

    /// <summary>The expansion the skill needs, or null.</summary>
    public string j6() { return expansion; }

    /// <summary>The abilities that feed the skill, with their weights.</summary>
    public virtual Dictionary<Type, float> fi() { return new Dictionary<Type, float>(); }

    /// <summary>The skills that lend this one synergy, with their weights.</summary>
    public virtual Dictionary<Type, float> fj() { return new Dictionary<Type, float>(); }

    /// <summary>Sets the base value (declared here too, so the static a(level) beside it hides nothing).</summary>
    public new void a(int value) { base.a(value); }

    /// <summary>The cap on a skill's base value at a level.</summary>
    [GameName("a")] public static int Cap(int level) { return 10 + 5 * level; }
}
