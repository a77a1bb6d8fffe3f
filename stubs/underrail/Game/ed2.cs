/*
 * Stand-in for the game's type ed2 (not the real game): the members Works uses, with plain behaviour.
 */
public class ed2
{
}
