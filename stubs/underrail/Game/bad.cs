/*
 * Stand-in for the game's type bad (not the real game): the members Works uses, with plain behaviour.
 */
public class bad
{
}
