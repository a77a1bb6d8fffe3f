/*
 * Stand-in for the game's type bm6 (not the real game): the members Works uses, with plain behaviour.
 */
public class bm6
{
}
