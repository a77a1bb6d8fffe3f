/*
 * Stand-in for the game's type csk (not the real game): the members Works uses, with plain behaviour.
 */
public class csk
{
}
