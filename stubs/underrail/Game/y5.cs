/*
 * Stand-in for the game's type y5 (not the real game): whether a sub-interface controller's
 * window is closed (bmp) or open (bmq).
 */
public enum y5
{
    bmp,
    bmq
}
