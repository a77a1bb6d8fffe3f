/*
 * Stand-in for the game's type c68 (not the real game): the members Works uses, with plain behaviour.
 */
public class c68
{
}
