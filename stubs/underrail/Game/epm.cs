/*
 * Stand-in for the game's type epm (not the real game): the members Works uses, with plain behaviour.
 */
public class epm
{
}
