/*
 * Stand-in for the game's type cnb (not the real game): a door's aspect; its open state is the
 * on/off state it inherits.
 */
public class cnb : b0e
{
    public cnb(c5x owner) : base(owner) { }
}
