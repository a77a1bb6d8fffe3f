/*
 * Stand-in for the game's type c15 (not the real game): a container's window (looting), a framed window of the HUD.
 */
public class c15 : a9t
{
}
