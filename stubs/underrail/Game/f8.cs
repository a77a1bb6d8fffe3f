/*
 * Stand-in for the game's type f8 (not the real game): the members Works uses, with plain behaviour.
 */
public class f8
{
}
