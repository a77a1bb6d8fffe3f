/*
 * Stand-in for the game's type awq (not the real game): the members Works uses, with plain behaviour.
 */
public class awq
{
}
