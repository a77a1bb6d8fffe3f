/*
 * Stand-in for the game's type axa (not the real game): the base ability Constitution.
 */
public class axa : to
{
    public axa(string name, int value) : base(name, value) { }
}
