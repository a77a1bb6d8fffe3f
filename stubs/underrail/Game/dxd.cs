/*
 * Stand-in for the game's type dxd (not the real game): a bonus to Health of the given amount, one of
 * the bonus kinds a character's stats are rebuilt from.
 */
public class dxd : d3e
{
    private readonly int amount;

    public dxd(int amount) { this.amount = amount; }
}
