/*
 * Stand-in for the game's type ls (not the real game): the members Works uses, with plain behaviour.
 */
public class ls
{
}
