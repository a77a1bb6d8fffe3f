/*
 * Stand-in for the game's type a6z (not the real game): a bonus to evasion by a fixed amount, one of
 * the stats a feat or an effect gives a character.
 */
public class a6z : d3e
{
    private readonly int amount;

    public a6z(int amount)
    {
        this.amount = amount;
    }
}
