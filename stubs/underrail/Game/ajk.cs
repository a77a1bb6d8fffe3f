/*
 * Stand-in for the game's type ajk (not the real game): the members Works uses, with plain behaviour.
 */
public class ajk
{
}
