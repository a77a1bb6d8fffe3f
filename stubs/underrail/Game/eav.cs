/*
 * Stand-in for the game's type eav (not the real game): the base ability Perception.
 */
public class eav : to
{
    public eav(string name, int value) : base(name, value) { }
}
