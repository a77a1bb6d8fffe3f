/*
 * Stand-in for the game's type dkk (not the real game): the members Works uses, with plain behaviour.
 */
public class dkk
{
}
