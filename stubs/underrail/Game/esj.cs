/*
 * Stand-in for the game's type esj (not the real game): a size in whole pixels or tiles,
 * width c and height d (Works reads both fields by name).
 */
public struct esj
{
    public int c;
    public int d;

    public esj(int width, int height)
    {
        c = width;
        d = height;
    }
}
