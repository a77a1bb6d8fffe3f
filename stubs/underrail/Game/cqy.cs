/*
 * Stand-in for the game's type cqy (not the real game): the members Works uses, with plain behaviour.
 */
public class cqy
{
}
