/*
 * Stand-in for the game's type bfc (not the real game): the members Works uses, with plain behaviour.
 */
public class bfc
{
}
