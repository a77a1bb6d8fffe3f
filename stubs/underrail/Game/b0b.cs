/*
 * Stand-in for the game's type b0b (not the real game): the members Works uses, with plain behaviour.
 */
public class b0b
{
}
