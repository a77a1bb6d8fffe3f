/*
 * Stand-in for the game's type bpo (not the real game): the members Works uses, with plain behaviour.
 */
public class bpo
{
}
