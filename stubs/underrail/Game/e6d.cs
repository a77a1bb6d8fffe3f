/*
 * Stand-in for the game's type e6d (not the real game): the members Works uses, with plain behaviour.
 */
public class e6d
{
}
