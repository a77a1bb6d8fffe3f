/*
 * Stand-in for the game's type ps (not the real game): the members Works uses, with plain behaviour.
 */
public class ps
{
}
