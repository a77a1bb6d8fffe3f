/*
 * Stand-in for the game's type f3 (not the real game): the player's order to travel on through an
 * exit at the tile a() names.
 */
public class f3 : bad
{
    public f3(object tile) : base(tile) { }
}
