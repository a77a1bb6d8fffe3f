/*
 * Stand-in for the game's type cfe (not the real game): the members Works uses, with plain behaviour.
 */
public class cfe
{
}
