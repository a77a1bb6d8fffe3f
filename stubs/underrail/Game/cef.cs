/*
 * Stand-in for the game's type cef (not the real game): the members Works uses, with plain behaviour.
 */
public class cef
{
}
