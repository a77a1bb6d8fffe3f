/*
 * Stand-in for the game's type bph (not the real game): the members Works uses, with plain behaviour.
 */
public class bph
{
}
