/*
 * Stand-in for the game's type e06 (not the real game): the order to use an ability on a tile.
 */
public class e06 : em8
{
    public e06(av action, ak1 tile) : base(action, tile) { }
}
