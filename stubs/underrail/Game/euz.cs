/*
 * Stand-in for the game's type euz (not the real game): the members Works uses, with plain behaviour.
 */
public class euz
{
}
