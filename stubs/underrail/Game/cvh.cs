/*
 * Stand-in for the game's type cvh (not the real game): the members Works uses, with plain behaviour.
 */
public class cvh
{
}
