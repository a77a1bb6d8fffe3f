/*
 * Stand-in for the game's type nw (not the real game): the members Works uses, with plain behaviour.
 */
public class nw
{
}
