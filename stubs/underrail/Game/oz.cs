/*
 * Stand-in for the game's type oz (not the real game): the members Works uses, with plain behaviour.
 */
public class oz
{
}
