/*
 * Stand-in for the game's type j7 (not the real game): the members Works uses, with plain behaviour.
 */
public class j7
{
}
