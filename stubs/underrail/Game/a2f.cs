/*
 * Stand-in for the game's type a2f (not the real game): the members Works uses, with plain behaviour.
 */
public class a2f
{
}
