/*
 * Stand-in for the game's type ds1 (not the real game): a bonus to Detection of the given amount, one of
 * the bonus kinds a character's stats are rebuilt from.
 */
public class ds1 : d3e
{
    private readonly int amount;

    public ds1(int amount) { this.amount = amount; }
}
