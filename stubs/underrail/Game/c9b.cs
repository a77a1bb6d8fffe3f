/*
 * Stand-in for the game's type c9b (not the real game): the members Works uses, with plain behaviour.
 */
public class c9b
{
}
