/*
 * Stand-in for the game's type cs9 (not the real game): the members Works uses, with plain behaviour.
 */
public class cs9
{
}
