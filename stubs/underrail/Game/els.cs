/*
 * Stand-in for the game's type els (not the real game): a status effect on a character. It keeps
 * its code (m_c), name, stacks and the most it can stack, its duration and the time left in
 * milliseconds (a turn is 5000; a duration of 0 lasts forever), and the context it was applied in.
 */
using System;
using System.Collections.Generic;

public abstract class els
{
    private string m_c;
    private readonly string name;
    private int stacks = 1;
    private int duration;
    private double left;

    protected els(string code, string name)
    {
        m_c = code;
        this.name = name;
    }

    /// <summary>The most stacks the effect can have.</summary>
    public int MaxStacks { get; protected set; } = 1;

    /// <summary>How long the effect lasts in milliseconds; setting it starts the time again.</summary>
    public int Duration
    {
        get { return duration; }
        set { duration = value; left = value; }
    }

    /// <summary>Where the effect was applied (set by the effect list that takes it in).</summary>
    internal ll Context { get; set; }

    /// <summary>The code.</summary>
    public string l() { return m_c; }

    /// <summary>The name, or null.</summary>
    public string ah() { return name; }

    /// <summary>What the effect is called when it has no name.</summary>
    public string y8() { return GetType().Name; }

    /// <summary>The stacks.</summary>
    public int t() { return stacks; }

    /// <summary>Sets the stacks.</summary>
    public void c(int value) { stacks = value; }

    /// <summary>The most stacks.</summary>
    public int y() { return MaxStacks; }

    /// <summary>The duration in milliseconds; 0 for a permanent effect.</summary>
    public int q() { return duration; }

    /// <summary>The time left in milliseconds.</summary>
    public double ae() { return left; }

    /// <summary>Sets the time left.</summary>
    public void b(double ms) { left = ms; }

    /// <summary>Sets the duration.</summary>
    public void e(int ms) { Duration = ms; }

    /// <summary>Lets time pass; false for a permanent effect, which has no time to count down.</summary>
    public bool e(double ms)
    {
        if (duration == 0) return false;
        left = Math.Max(0, left - ms);
        return true;
    }

    /// <summary>A turn passes.</summary>
    public void o()
    {
        if (duration != 0) left = Math.Max(0, left - 5000);
    }

    /// <summary>The stat bonuses the effect gives at its stacks.</summary>
    public virtual IEnumerable<d3e> v() { return new d3e[0]; }
}
