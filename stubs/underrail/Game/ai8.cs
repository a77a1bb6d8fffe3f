/*
 * Stand-in for the game's type ai8 (not the real game): the members Works uses, with plain behaviour.
 */
public class ai8
{
}
