/*
 * Stand-in for the game's type d2b (not the real game): the members Works uses, with plain behaviour.
 */
public class d2b
{
}
