/*
 * Stand-in for the game's type ebk (not the real game): the members Works uses, with plain behaviour.
 */
public class ebk
{
}
