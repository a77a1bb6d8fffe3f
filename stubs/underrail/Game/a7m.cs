/*
 * Stand-in for the game's type a7m (not the real game): the members Works uses, with plain behaviour.
 */
public class a7m
{
}
