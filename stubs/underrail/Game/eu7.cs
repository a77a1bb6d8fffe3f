/*
 * Stand-in for the game's type eu7 (not the real game): the members Works uses, with plain behaviour.
 */
public class eu7
{
}
