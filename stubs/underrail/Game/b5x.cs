/*
 * Stand-in for the game's type b5x (not the real game): a bonus to initiative by a fixed amount, one of
 * the stats a feat or an effect gives a character.
 */
public class b5x : d3e
{
    private readonly int amount;

    public b5x(int amount)
    {
        this.amount = amount;
    }
}
