/*
 * Stand-in for the game's type dqg (not the real game): the base ability Agility.
 */
public class dqg : to
{
    public dqg(string name, int value) : base(name, value) { }
}
