/*
 * Stand-in for the game's type dd7 (not the real game): the members Works uses, with plain behaviour.
 */
public class dd7
{
}
