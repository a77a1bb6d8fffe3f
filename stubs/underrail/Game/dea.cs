/*
 * Stand-in for the game's type dea (not the real game): the members Works uses, with plain behaviour.
 */
public class dea
{
}
