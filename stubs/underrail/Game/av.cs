/*
 * Stand-in for the game's type av (not the real game): the members Works uses, with plain behaviour.
 */
public class av
{
}
