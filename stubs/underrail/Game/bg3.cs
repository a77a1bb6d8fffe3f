/*
 * Stand-in for the game's type bg3 (not the real game): the members Works uses, with plain behaviour.
 */
public class bg3
{
}
