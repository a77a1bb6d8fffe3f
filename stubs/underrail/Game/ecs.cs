/*
 * Stand-in for the game's type ecs (not the real game): the members Works uses, with plain behaviour.
 */
public class ecs
{
}
