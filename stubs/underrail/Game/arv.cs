/*
 * Stand-in for the game's type arv (not the real game): the members Works uses, with plain behaviour.
 */
public class arv
{
}
