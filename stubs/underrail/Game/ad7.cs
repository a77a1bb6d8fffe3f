/*
 * Stand-in for the game's type ad7 (not the real game): the members Works uses, with plain behaviour.
 */
public class ad7
{
}
