/*
 * Stand-in for the game's type els (not the real game): the members Works uses, with plain behaviour.
 */
public class els
{
}
