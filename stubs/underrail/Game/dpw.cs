/*
 * Stand-in for the game's type dpw (not the real game): a bonus of the given amount to one skill,
 * named as the game knows it; one of the bonus kinds a character's stats are rebuilt from.
 */
public class dpw : d3e
{
    private readonly string skill;
    private readonly int amount;

    public dpw(string skill, int amount)
    {
        this.skill = skill;
        this.amount = amount;
    }

    public override int Adds(string stat)
    {
        return string.Equals(stat, skill, System.StringComparison.OrdinalIgnoreCase) ? amount : 0;
    }
}
