/*
 * Stand-in for the game's type esj (not the real game): the members Works uses, with plain behaviour.
 */
public class esj
{
}
