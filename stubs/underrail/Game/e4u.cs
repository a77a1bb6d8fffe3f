/*
 * Stand-in for the game's type e4u (not the real game): the members Works uses, with plain behaviour.
 */
public class e4u
{
}
