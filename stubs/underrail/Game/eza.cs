/*
 * Stand-in for the game's type eza (not the real game): the members Works uses, with plain behaviour.
 */
public class eza
{
}
