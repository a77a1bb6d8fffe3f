/*
 * Stand-in for the game's type cd1 (not the real game): the members Works uses, with plain behaviour.
 */
public class cd1
{
}
