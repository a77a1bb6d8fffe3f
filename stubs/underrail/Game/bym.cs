/*
 * Stand-in for the game's type bym (not the real game): the members Works uses, with plain behaviour.
 */
public class bym
{
}
