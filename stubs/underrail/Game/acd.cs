/*
 * Stand-in for the game's type acd (not the real game): the members Works uses, with plain behaviour.
 */
public class acd
{
}
