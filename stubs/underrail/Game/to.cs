/*
 * Stand-in for the game's type to (not the real game): the members Works uses, with plain behaviour.
 */
public class to
{
}
