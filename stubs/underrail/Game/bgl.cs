/*
 * Stand-in for the game's type bgl (not the real game): a bonus to carry capacity by a fixed amount, one of
 * the stats a feat or an effect gives a character.
 */
public class bgl : d3e
{
    private readonly int amount;

    public bgl(int amount)
    {
        this.amount = amount;
    }
}
