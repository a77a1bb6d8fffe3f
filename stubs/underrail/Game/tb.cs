/*
 * Stand-in for the game's type tb (not the real game): the members Works uses, with plain behaviour.
 */
public class tb
{
}
