/*
 * Stand-in for the game's type ahu (not the real game): the members Works uses, with plain behaviour.
 */
public class ahu
{
}
