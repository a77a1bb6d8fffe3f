/*
 * Stand-in for the game's type ane (not the real game): the members Works uses, with plain behaviour.
 */
public class ane
{
}
