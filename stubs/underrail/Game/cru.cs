/*
 * Stand-in for the game's type cru (not the real game): the members Works uses, with plain behaviour.
 */
public class cru
{
}
