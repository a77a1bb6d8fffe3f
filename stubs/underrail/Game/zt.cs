/*
 * Stand-in for the game's type zt (not the real game): the members Works uses, with plain behaviour.
 */
public class zt
{
}
