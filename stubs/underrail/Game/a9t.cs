/*
 * Stand-in for the game's type a9t (not the real game): the members Works uses, with plain behaviour.
 */
public class a9t
{
}
