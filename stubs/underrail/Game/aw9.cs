/*
 * Stand-in for the game's type aw9 (not the real game): the members Works uses, with plain behaviour.
 */
public class aw9
{
}
