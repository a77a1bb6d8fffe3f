/*
 * Stand-in for the game's type abr (not the real game): the members Works uses, with plain behaviour.
 */
public class abr
{
}
