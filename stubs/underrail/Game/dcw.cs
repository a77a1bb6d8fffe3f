/*
 * Stand-in for the game's type dcw (not the real game): the members Works uses, with plain behaviour.
 */
public class dcw
{
}
