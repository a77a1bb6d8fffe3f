/*
 * Stand-in for the game's type d22 (not the real game): the members Works uses, with plain behaviour.
 */
public class d22
{
}
