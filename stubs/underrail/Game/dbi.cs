/*
 * Stand-in for the game's type dbi (not the real game): the members Works uses, with plain behaviour.
 */
public class dbi
{
}
