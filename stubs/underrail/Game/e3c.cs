/*
 * Stand-in for the game's type e3c (not the real game): the members Works uses, with plain behaviour.
 */
public class e3c
{
}
