/*
 * Stand-in for the game's type ex7 (not the real game): the members Works uses, with plain behaviour.
 */
public class ex7
{
}
