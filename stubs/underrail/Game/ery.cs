/*
 * Stand-in for the game's type ery (not the real game): the members Works uses, with plain behaviour.
 */
public class ery
{
}
