/*
 * Stand-in for the game's type eds (not the real game): the members Works uses, with plain behaviour.
 */
public class eds
{
}
