/*
 * Stand-in for the game's type ax3 (not the real game): the psi abilities window, a framed window of the HUD.
 */
public class ax3 : a9t
{
}
