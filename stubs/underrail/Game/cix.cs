/*
 * Stand-in for the game's type cix (not the real game): the members Works uses, with plain behaviour.
 */
public class cix
{
}
