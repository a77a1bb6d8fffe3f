/*
 * Stand-in for the game's type d3e (not the real game): the members Works uses, with plain behaviour.
 */
public class d3e
{
}
