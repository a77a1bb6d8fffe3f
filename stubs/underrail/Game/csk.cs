/*
 * Stand-in for the game's type csk (not the real game): one part of a hit: its damage type and
 * amount.
 */
using TimelapseVertigo.Rules.Combat;

public class csk
{
    private readonly DamageType type;
    private int amount;

    public csk(DamageType type, int amount)
    {
        this.type = type;
        this.amount = amount;
    }

    /// <summary>The amount.</summary>
    public int a() { return amount; }

    /// <summary>Sets the amount.</summary>
    public void a(int value) { amount = value; }

    /// <summary>The damage type.</summary>
    public DamageType b() { return type; }
}
