/*
 * Stand-in for the game's type aiq (not the real game): the members Works uses, with plain behaviour.
 */
public class aiq
{
}
