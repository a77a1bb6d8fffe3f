/*
 * Stand-in for the game's type c2w (not the real game): the members Works uses, with plain behaviour.
 */
public class c2w
{
}
