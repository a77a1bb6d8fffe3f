/*
 * Stand-in for the game's type amc (not the real game): the members Works uses, with plain behaviour.
 */
public class amc
{
}
