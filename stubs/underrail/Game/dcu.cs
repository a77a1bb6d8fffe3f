/*
 * Stand-in for the game's type dcu (not the real game): the members Works uses, with plain behaviour.
 */
public class dcu
{
}
