/*
 * Stand-in for the game's type ds (not the real game): the members Works uses, with plain behaviour.
 */
public class ds
{
}
