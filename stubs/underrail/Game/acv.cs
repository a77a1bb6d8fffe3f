/*
 * Stand-in for the game's type acv (not the real game): the members Works uses, with plain behaviour.
 */
public class acv
{
}
