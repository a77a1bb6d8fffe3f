/*
 * Stand-in for the game's type eed (not the real game): the members Works uses, with plain behaviour.
 */
public class eed
{
}
