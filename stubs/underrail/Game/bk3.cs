/*
 * Stand-in for the game's type bk3 (not the real game): the members Works uses, with plain behaviour.
 */
public class bk3
{
}
