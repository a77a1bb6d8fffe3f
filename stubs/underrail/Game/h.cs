/*
 * Stand-in for the game's type h (not the real game): the members Works uses, with plain behaviour.
 */
public class h
{
}
