/*
 * Stand-in for the game's type bim (not the real game): the members Works uses, with plain behaviour.
 */
public class bim
{
}
