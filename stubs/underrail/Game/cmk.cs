/*
 * Stand-in for the game's type cmk (not the real game): the members Works uses, with plain behaviour.
 */
public class cmk
{
}
