/*
 * Stand-in for the game's type wj (not the real game): the members Works uses, with plain behaviour.
 */
public class wj
{
}
