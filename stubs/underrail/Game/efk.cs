/*
 * Stand-in for the game's type efk (not the real game): the members Works uses, with plain behaviour.
 */
public class efk
{
}
