/*
 * Stand-in for the game's type d4n (not the real game): the members Works uses, with plain behaviour.
 */
public class d4n
{
}
