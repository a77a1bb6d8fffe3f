/*
 * Stand-in for the game's type ea4 (not the real game): the members Works uses, with plain behaviour.
 */
public class ea4
{
}
