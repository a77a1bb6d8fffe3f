/*
 * Stand-in for the game's type evh (not the real game): the members Works uses, with plain behaviour.
 */
public class evh
{
}
