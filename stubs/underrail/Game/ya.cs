/*
 * Stand-in for the game's type ya (not the real game): the members Works uses, with plain behaviour.
 */
public class ya
{
}
