/*
 * Stand-in for the game's type a1q (not the real game): one damage range of a weapon: its damage
 * type c(), least a() and most b(); as the game names its setters, b(int) sets the least and
 * a(int) the most.
 */
using TimelapseVertigo.Rules.Combat;

public class a1q
{
    private DamageType type;
    private int min;
    private int max;

    /// <summary>The least damage.</summary>
    public int a() { return min; }

    public void a(int value) { max = value; }

    /// <summary>The most damage.</summary>
    public int b() { return max; }

    public void b(int value) { min = value; }

    /// <summary>The damage type.</summary>
    public DamageType c() { return type; }

    public void a(DamageType value) { type = value; }
}
