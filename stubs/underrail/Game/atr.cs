/*
 * Stand-in for the game's type atr (not the real game): the members Works uses, with plain behaviour.
 */
public class atr
{
}
