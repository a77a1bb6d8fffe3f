/*
 * Stand-in for the game's type abg (not the real game): the members Works uses, with plain behaviour.
 */
public class abg
{
}
