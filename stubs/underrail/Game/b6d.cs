/*
 * Stand-in for the game's type b6d (not the real game): the members Works uses, with plain behaviour.
 */
public class b6d
{
}
