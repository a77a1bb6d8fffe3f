/*
 * Stand-in for the game's type eyp (not the real game): the members Works uses, with plain behaviour.
 */
public class eyp
{
}
