/*
 * Stand-in for the game's type bad (not the real game): an order the player gives (walk, attack,
 * talk, use...); a() is what it is given on (a tile, an entity) or null.
 */
public abstract class bad
{
    private readonly object argument;

    protected bad(object argument)
    {
        this.argument = argument;
    }

    /// <summary>What the order is given on, or null.</summary>
    public object a() { return argument; }
}
