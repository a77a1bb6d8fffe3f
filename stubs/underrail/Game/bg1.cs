/*
 * Stand-in for the game's type bg1 (not the real game): the members Works uses, with plain behaviour.
 */
public class bg1
{
}
