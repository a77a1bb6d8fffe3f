/*
 * Stand-in for the game's type amm (not the real game): the members Works uses, with plain behaviour.
 */
public class amm
{
}
