/*
 * Stand-in for the game's type brl (not the real game): the members Works uses, with plain behaviour.
 */
public class brl
{
}
