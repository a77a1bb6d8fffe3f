/*
 * Stand-in for the game's type eoo (not the real game): a mouse button, as a number (Works
 * compares it with 1, the left button).
 */
public enum eoo
{
}
