/*
 * Stand-in for the game's type cwt (not the real game): the members Works uses, with plain behaviour.
 */
public class cwt
{
}
