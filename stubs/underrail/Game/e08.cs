/*
 * Stand-in for the game's type e08 (not the real game): the members Works uses, with plain behaviour.
 */
public class e08
{
}
