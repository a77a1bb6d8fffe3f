/*
 * Stand-in for the game's type buw (not the real game): the player's order to use an object (given on the object).
 */
public class buw : bad
{
    public buw(object argument) : base(argument) { }
}
