/*
 * Stand-in for the game's type dnh (not the real game): the members Works uses, with plain behaviour.
 */
public class dnh
{
}
