/*
 * Stand-in for the game's type a6k (not the real game): the members Works uses, with plain behaviour.
 */
public class a6k
{
}
