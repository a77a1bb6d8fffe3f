/*
 * Stand-in for the game's type du2 (not the real game): one resistance, a damage type with the
 * threshold it stops and the fraction of the rest it takes away.
 */
using TimelapseVertigo.Rules.Combat;

public struct du2
{
    DamageType type;
    int threshold;
    double fraction;

    public DamageType b()
    {
        return type;
    }

    public void a(DamageType t)
    {
        type = t;
    }

    /// <summary>The damage stopped outright.</summary>
    public int a()
    {
        return threshold;
    }

    public void a(int t)
    {
        threshold = t;
    }

    /// <summary>The fraction of the damage left over that is taken away, 0.3 for 30%.</summary>
    public double c()
    {
        return fraction;
    }

    public void a(double f)
    {
        fraction = f;
    }
}
