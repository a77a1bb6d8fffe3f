/*
 * Stand-in for the game's type dc4 (not the real game): the members Works uses, with plain behaviour.
 */
public class dc4
{
}
