/*
 * Stand-in for the game's type c9v (not the real game): the new-game rules screen. Only its place
 * among the screens is given so far; the members Works reaches by reflection are still to come.
 */
public class c9v : euz
{
}
