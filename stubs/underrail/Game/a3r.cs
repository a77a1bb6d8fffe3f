/*
 * Stand-in for the game's type a3r (not the real game): the members Works uses, with plain behaviour.
 */
public class a3r
{
}
