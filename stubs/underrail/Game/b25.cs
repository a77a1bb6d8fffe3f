/*
 * Stand-in for the game's type b25 (not the real game): the members Works uses, with plain behaviour.
 */
public class b25
{
}
