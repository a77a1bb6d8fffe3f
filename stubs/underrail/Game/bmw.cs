/*
 * Stand-in for the game's type bmw (not the real game): the members Works uses, with plain behaviour.
 */
public class bmw
{
}
