/*
 * Stand-in for the game's type ar4 (not the real game): the members Works uses, with plain behaviour.
 */
public class ar4
{
}
