/*
 * Stand-in for the game's type t1 (not the real game): the members Works uses, with plain behaviour.
 */
public class t1
{
}
