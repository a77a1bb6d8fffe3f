/*
 * Stand-in for the game's type bmd (not the real game): the members Works uses, with plain behaviour.
 */
public class bmd
{
}
