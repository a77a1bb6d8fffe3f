/*
 * Stand-in for the game's type chf (not the real game): the members Works uses, with plain behaviour.
 */
public class chf
{
}
