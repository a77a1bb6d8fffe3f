/*
 * Stand-in for the game's type csn (not the real game): the members Works uses, with plain behaviour.
 */
public class csn
{
}
