/*
 * Stand-in for the game's type p9 (not the real game): the members Works uses, with plain behaviour.
 */
public class p9
{
}
