/*
 * Stand-in for the game's type c5x (not the real game): the members Works uses, with plain behaviour.
 */
public class c5x : b0b
{
}
