/*
 * Stand-in for the game's type fh (not the real game): the members Works uses, with plain behaviour.
 */
public class fh
{
}
