/*
 * Stand-in for the game's type avo (not the real game): the members Works uses, with plain behaviour.
 */
public class avo
{
}
