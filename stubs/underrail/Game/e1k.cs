/*
 * Stand-in for the game's type e1k (not the real game): the members Works uses, with plain behaviour.
 */
public class e1k
{
}
