/*
 * Stand-in for the game's type cgo (not the real game): the members Works uses, with plain behaviour.
 */
public class cgo
{
}
