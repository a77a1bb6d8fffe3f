/*
 * Stand-in for the game's type zq (not the real game): the members Works uses, with plain behaviour.
 */
public class zq
{
}
