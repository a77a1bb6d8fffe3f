/*
 * Stand-in for the game's type ejl (not the real game): the members Works uses, with plain behaviour.
 */
public class ejl
{
}
