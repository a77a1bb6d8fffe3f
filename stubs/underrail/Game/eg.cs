/*
 * Stand-in for the game's type eg (not the real game): the members Works uses, with plain behaviour.
 */
public class eg
{
}
