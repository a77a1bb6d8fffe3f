/*
 * Stand-in for the game's type axr (not the real game): the base ability Will.
 */
public class axr : to
{
    public axr(string name, int value) : base(name, value) { }
}
