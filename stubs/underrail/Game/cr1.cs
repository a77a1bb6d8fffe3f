/*
 * Stand-in for the game's type cr1 (not the real game): the members Works uses, with plain behaviour.
 */
public class cr1
{
}
