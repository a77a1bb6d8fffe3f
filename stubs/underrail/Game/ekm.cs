/*
 * Stand-in for the game's type ekm (not the real game): the members Works uses, with plain behaviour.
 */
public class ekm
{
}
