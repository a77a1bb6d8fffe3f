/*
 * Stand-in for the game's type a8k (not the real game): the members Works uses, with plain behaviour.
 */
public class a8k
{
}
