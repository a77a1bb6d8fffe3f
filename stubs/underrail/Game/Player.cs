/*
 * Stand-in for the game's Player (not the real game): the player's kind of sheet (the game's e3q
 * derives from it), as Works' Inventory tells it.
 */
public class Player : efk
{
    public Player(string id, string name) : base(id, name) { }
}
