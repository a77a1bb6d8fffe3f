/*
 * Stand-in for the game's type dl6 (not the real game): the members Works uses, with plain behaviour.
 */
public class dl6
{
}
