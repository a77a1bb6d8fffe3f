/*
 * Stand-in for the game's type c1a (not the real game): the members Works uses, with plain behaviour.
 */
public class c1a
{
}
