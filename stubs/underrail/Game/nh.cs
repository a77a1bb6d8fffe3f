/*
 * Stand-in for the game's type nh (not the real game): the members Works uses, with plain behaviour.
 */
public class nh
{
}
