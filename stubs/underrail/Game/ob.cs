/*
 * Stand-in for the game's type ob (not the real game): the members Works uses, with plain behaviour.
 */
public class ob
{
}
