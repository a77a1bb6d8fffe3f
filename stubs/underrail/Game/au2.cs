/*
 * Stand-in for the game's type au2 (not the real game): the members Works uses, with plain behaviour.
 */
public class au2
{
}
