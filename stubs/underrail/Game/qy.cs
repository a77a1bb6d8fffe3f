/*
 * Stand-in for the game's type qy (not the real game): the members Works uses, with plain behaviour.
 */
public class qy
{
}
