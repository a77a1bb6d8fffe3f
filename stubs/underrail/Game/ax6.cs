/*
 * Stand-in for the game's type ax6 (not the real game): a bonus to one base ability, named as the
 * game names it ("Strength"...), by a fixed amount.
 */
public class ax6 : d3e
{
    private readonly string ability;
    private readonly int amount;

    public ax6(string ability, int amount)
    {
        this.ability = ability;
        this.amount = amount;
    }

    public override int Adds(string stat)
    {
        return string.Equals(stat, ability, System.StringComparison.OrdinalIgnoreCase) ? amount : 0;
    }
}
