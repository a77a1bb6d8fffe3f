/*
 * Stand-in for the game's type eh0 (not the real game): the members Works uses, with plain behaviour.
 */
public class eh0
{
}
