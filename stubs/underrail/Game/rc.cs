/*
 * Stand-in for the game's type rc (not the real game): the members Works uses, with plain behaviour.
 */
public class rc
{
}
