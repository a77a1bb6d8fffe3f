/*
 * Stand-in for the game's type cku (not the real game): the members Works uses, with plain behaviour.
 */
public class cku
{
}
