/*
 * Stand-in for the game's type bpr (not the real game): the members Works uses, with plain behaviour.
 */
public class bpr
{
}
