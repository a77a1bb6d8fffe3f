/*
 * Stand-in for the game's type cao (not the real game): the members Works uses, with plain behaviour.
 */
public class cao
{
}
