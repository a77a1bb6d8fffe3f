/*
 * Stand-in for the game's type ciw (not the real game): a bonus to resolve by a fixed amount, one of
 * the stats a feat or an effect gives a character.
 */
public class ciw : d3e
{
    private readonly int amount;

    public ciw(int amount)
    {
        this.amount = amount;
    }
}
