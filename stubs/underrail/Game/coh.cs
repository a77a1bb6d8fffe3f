/*
 * Stand-in for the game's type coh (not the real game): the members Works uses, with plain behaviour.
 */
public class coh
{
}
