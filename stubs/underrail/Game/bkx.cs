/*
 * Stand-in for the game's type bkx (not the real game): the members Works uses, with plain behaviour.
 */
public class bkx
{
}
