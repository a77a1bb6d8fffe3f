/*
 * Stand-in for the game's type ddl (not the real game): a bonus to Fortitude of the given amount, one of
 * the bonus kinds a character's stats are rebuilt from.
 */
public class ddl : d3e
{
    private readonly int amount;

    public ddl(int amount) { this.amount = amount; }
}
