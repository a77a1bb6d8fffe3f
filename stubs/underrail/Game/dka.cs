/*
 * Stand-in for the game's type dka (not the real game): the members Works uses, with plain behaviour.
 */
public class dka
{
}
