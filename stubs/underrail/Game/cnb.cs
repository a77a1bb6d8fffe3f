/*
 * Stand-in for the game's type cnb (not the real game): the members Works uses, with plain behaviour.
 */
public class cnb
{
}
