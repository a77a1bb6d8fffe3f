/*
 * Stand-in for the game's Player (not the real game): the player's kind of sheet, a sheet that
 * knows its body (au2); the game's e3q derives from it, as Works' Inventory tells it.
 */
public class Player : au2
{
    public Player(string id, string name) : base(id, name) { }
}
