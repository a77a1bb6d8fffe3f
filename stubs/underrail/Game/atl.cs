/*
 * Stand-in for the game's type atl (not the real game): the player's order to walk to a tile (given on the tile).
 */
public class atl : bad
{
    public atl(object argument) : base(argument) { }
}
