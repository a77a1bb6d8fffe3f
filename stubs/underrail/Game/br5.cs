/*
 * Stand-in for the game's type br5 (not the real game): the members Works uses, with plain behaviour.
 */
public class br5
{
}
