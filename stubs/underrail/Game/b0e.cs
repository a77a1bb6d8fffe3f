/*
 * Stand-in for the game's type b0e (not the real game): the members Works uses, with plain behaviour.
 */
public class b0e
{
}
