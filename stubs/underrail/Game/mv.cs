/*
 * Stand-in for the game's type mv (not the real game): the members Works uses, with plain behaviour.
 */
public class mv
{
}
