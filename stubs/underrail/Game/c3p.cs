/*
 * Stand-in for the game's type c3p (not the real game): the members Works uses, with plain behaviour.
 */
public class c3p
{
}
