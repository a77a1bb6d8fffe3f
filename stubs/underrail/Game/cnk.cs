/*
 * Stand-in for the game's type cnk (not the real game): the members Works uses, with plain behaviour.
 */
public class cnk
{
}
