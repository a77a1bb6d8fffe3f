/*
 * Stand-in for the game's type emn (not the real game): a bonus to Psi regeneration of the given amount, one of
 * the bonus kinds a character's stats are rebuilt from.
 */
public class emn : d3e
{
    private readonly int amount;

    public emn(int amount) { this.amount = amount; }
}
