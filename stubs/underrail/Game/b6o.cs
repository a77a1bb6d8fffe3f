/*
 * Stand-in for the game's type b6o (not the real game): the members Works uses, with plain behaviour.
 */
public class b6o
{
}
