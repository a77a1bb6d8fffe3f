/*
 * Stand-in for the game's type ix (not the real game): the members Works uses, with plain behaviour.
 */
public class ix
{
}
