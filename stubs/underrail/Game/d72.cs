/*
 * Stand-in for the game's type d72 (not the real game): a bonus to Psi of the given amount, one of
 * the bonus kinds a character's stats are rebuilt from.
 */
public class d72 : d3e
{
    private readonly int amount;

    public d72(int amount) { this.amount = amount; }
}
