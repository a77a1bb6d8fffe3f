/*
 * Stand-in for the game's type cae (not the real game): the members Works uses, with plain behaviour.
 */
public class cae
{
}
