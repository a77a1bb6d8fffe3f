/*
 * Stand-in for the game's type a5r (not the real game): the world map window, a framed window of the HUD.
 */
public class a5r : a9t
{
}
