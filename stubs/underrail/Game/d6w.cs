/*
 * Stand-in for the game's type d6w (not the real game): the members Works uses, with plain behaviour.
 */
public class d6w
{
}
