/*
 * Stand-in for the game's type iw (not the real game): the members Works uses, with plain behaviour.
 */
public class iw
{
}
