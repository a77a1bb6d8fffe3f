/*
 * Stand-in for the game's type t1 (not the real game): the options dialog. Only its place among
 * the controls is given so far; the members Works reaches by reflection are still to come.
 */
public class t1 : euz
{
}
