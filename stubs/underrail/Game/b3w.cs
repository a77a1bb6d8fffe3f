/*
 * Stand-in for the game's type b3w (not the real game): the members Works uses, with plain behaviour.
 */
public class b3w
{
}
