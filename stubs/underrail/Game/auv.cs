/*
 * Stand-in for the game's type auv (not the real game): the members Works uses, with plain behaviour.
 */
public class auv
{
}
