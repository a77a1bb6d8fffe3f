/*
 * Stand-in for the game's type cs9 (not the real game): a scroll bar or slider control, a value
 * between a minimum and a maximum moved in small and large steps; f(handler) is told when the
 * value changes.
 */
using System;

public class cs9 : euz
{
    int minimum;
    int maximum;
    int small = 1;
    int large = 1;
    int value;
    EventHandler<c1> changed;

    /// <summary>Sets the largest value; the current value is kept within the range.</summary>
    public void a(int max)
    {
        maximum = max;
        e(value);
    }

    /// <summary>Sets the smallest value; the current value is kept within the range.</summary>
    public void b(int min)
    {
        minimum = min;
        e(value);
    }

    /// <summary>The small step (one arrow click).</summary>
    public void c(int step)
    {
        small = step;
    }

    /// <summary>The large step (one page).</summary>
    public void d(int step)
    {
        large = step;
    }

    /// <summary>Sets the value, kept within the range; the handlers are told when it changes.</summary>
    public virtual void e(int v)
    {
        var before = value;
        value = Math.Max(minimum, Math.Min(maximum, v));
        if (value != before && changed != null) changed(this, new c1(before, value));
    }

    /// <summary>Adds a handler told when the value changes.</summary>
    public void f(EventHandler<c1> handler)
    {
        changed += handler;
    }

    public int l()
    {
        return value;
    }
}
