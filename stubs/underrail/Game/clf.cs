/*
 * Stand-in for the game's type clf (not the real game): the members Works uses, with plain behaviour.
 */
public class clf
{
}
