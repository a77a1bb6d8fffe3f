/*
 * Stand-in for the game's type abx (not the real game): the members Works uses, with plain behaviour.
 */
public class abx
{
}
