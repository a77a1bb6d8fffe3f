/*
 * Stand-in for the game's type bn (not the real game): the members Works uses, with plain behaviour.
 */
public class bn
{
}
