/*
 * Stand-in for the game's type cbx (not the real game): the members Works uses, with plain behaviour.
 */
public class cbx
{
}
