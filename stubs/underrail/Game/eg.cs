/*
 * Stand-in for the game's type eg (not the real game): the context an item tooltip is built for.
 * Works only names the type in a Harmony postfix's parameter list.
 */
public class eg
{
}
