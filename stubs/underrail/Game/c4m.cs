/*
 * Stand-in for the game's type c4m (not the real game): the members Works uses, with plain behaviour.
 */
public class c4m
{
}
