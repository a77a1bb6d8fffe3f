/*
 * Stand-in for the game's type bel (not the real game): a bonus to dodge by a fixed amount, one of
 * the stats a feat or an effect gives a character.
 */
public class bel : d3e
{
    private readonly int amount;

    public bel(int amount)
    {
        this.amount = amount;
    }
}
