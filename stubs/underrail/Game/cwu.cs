/*
 * Stand-in for the game's type cwu (not the real game): the base ability Dexterity.
 */
public class cwu : to
{
    public cwu(string name, int value) : base(name, value) { }
}
