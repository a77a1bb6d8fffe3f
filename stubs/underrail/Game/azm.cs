/*
 * Stand-in for the game's type azm (not the real game): the members Works uses, with plain behaviour.
 */
public class azm
{
}
