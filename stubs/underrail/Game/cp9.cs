/*
 * Stand-in for the game's type cp9 (not the real game): the members Works uses, with plain behaviour.
 */
public class cp9
{
}
