/*
 * Stand-in for the game's type ale (not the real game): the members Works uses, with plain behaviour.
 */
public class ale
{
}
