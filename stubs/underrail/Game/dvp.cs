/*
 * Stand-in for the game's type dvp (not the real game): the members Works uses, with plain behaviour.
 */
public class dvp
{
}
