/*
 * Stand-in for the game's type atp (not the real game): the members Works uses, with plain behaviour.
 */
public class atp
{
}
