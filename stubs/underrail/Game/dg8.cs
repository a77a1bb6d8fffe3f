/*
 * Stand-in for the game's type dg8 (not the real game): the scroll bar of the game's newer
 * interface style.
 */
public class dg8 : bdl
{
}
