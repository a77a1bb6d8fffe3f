/*
 * Stand-in for the game's type egd (not the real game): the members Works uses, with plain behaviour.
 */
public class egd
{
}
