/*
 * Stand-in for the game's type dak (not the real game): the members Works uses, with plain behaviour.
 */
public class dak
{
}
