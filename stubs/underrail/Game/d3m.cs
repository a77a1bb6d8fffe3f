/*
 * Stand-in for the game's type d3m (not the real game): the base ability Strength.
 */
public class d3m : to
{
    public d3m(string name, int value) : base(name, value) { }
}
