/*
 * Stand-in for the game's type esc (not the real game): the members Works uses, with plain behaviour.
 */
public class esc
{
}
