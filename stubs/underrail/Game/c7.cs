/*
 * Stand-in for the game's type c7 (not the real game): the members Works uses, with plain behaviour.
 */
public class c7
{
}
