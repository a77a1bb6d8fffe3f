/*
 * Stand-in for the game's type ak1 (not the real game): the members Works uses, with plain behaviour.
 */
public class ak1
{
}
