/*
 * Stand-in for the game's type ci3 (not the real game): the members Works uses, with plain behaviour.
 */
public class ci3
{
}
