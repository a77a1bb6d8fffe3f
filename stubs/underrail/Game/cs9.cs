/*
 * Stand-in for the game's type cs9 (not the real game): a scroll bar or slider control, a value
 * between a minimum and a maximum moved in small and large steps.
 */
public class cs9 : euz
{
    int minimum;
    int maximum;
    int small = 1;
    int large = 1;
    int value;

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

    /// <summary>Sets the value, kept within the range.</summary>
    public void e(int v)
    {
        value = System.Math.Max(minimum, System.Math.Min(maximum, v));
    }

    public int l()
    {
        return value;
    }
}
