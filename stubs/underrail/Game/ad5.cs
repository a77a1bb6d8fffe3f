/*
 * Stand-in for the game's type ad5 (not the real game): the members Works uses, with plain behaviour.
 */
public class ad5
{
}
