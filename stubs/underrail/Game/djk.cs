/*
 * Stand-in for the game's type djk (not the real game): an activity aimed at a tile; fm() is the
 * tile.
 */
public class djk : a6k
{
    public djk(ad5 action, ak1 tile) : base(action, tile) { }
}
