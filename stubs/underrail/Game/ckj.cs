/*
 * Stand-in for the game's type ckj (not the real game): the oddities window, a framed window of the HUD.
 */
public class ckj : a9t
{
}
