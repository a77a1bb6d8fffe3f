/*
 * Stand-in for the game's type ax8 (not the real game): the members Works uses, with plain behaviour.
 */
public class ax8
{
}
