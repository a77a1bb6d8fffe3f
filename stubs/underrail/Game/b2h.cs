/*
 * Stand-in for the game's type b2h (not the real game): the members Works uses, with plain behaviour.
 */
public class b2h
{
}
