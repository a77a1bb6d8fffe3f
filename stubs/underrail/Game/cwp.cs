/*
 * Stand-in for the game's type cwp (not the real game): the members Works uses, with plain behaviour.
 */
public class cwp
{
}
