/*
 * Stand-in for the game's type dse (not the real game): the members Works uses, with plain behaviour.
 */
public class dse
{
}
