/*
 * Stand-in for the game's type crp (not the real game): the members Works uses, with plain behaviour.
 */
public class crp
{
}
