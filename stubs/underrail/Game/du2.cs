/*
 * Stand-in for the game's type du2 (not the real game): the members Works uses, with plain behaviour.
 */
public class du2
{
}
