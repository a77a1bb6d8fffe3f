/*
 * Stand-in for the game's type cyt (not the real game): the members Works uses, with plain behaviour.
 */
public class cyt
{
}
