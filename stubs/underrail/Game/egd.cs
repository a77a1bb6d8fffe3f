/*
 * Stand-in for the game's type egd (not the real game): one display mode of the game's table:
 * its key d, size a x b, aspect ratio e, the UI size tiers f and g, the element size tier c and
 * the fixed zoom h, all public fields that Works reads and rewrites.
 */
using Microsoft.Xna.Framework;
using TimelapseVertigo.Common.Settings;

public class egd
{
    public int a;
    public int b;
    public InterfaceElementSize2 c;
    public DisplayResolution d;
    public Point e;
    public UiSize f;
    public UiSize g;
    public float h;

    public egd(DisplayResolution key, int width, int height, UiSize ui, UiSize ui2, InterfaceElementSize2 elements, float zoom)
    {
        d = key;
        a = width;
        b = height;
        f = ui;
        g = ui2;
        c = elements;
        h = zoom;
        // The ratio in lowest terms: 1920 x 1080 is 16:9.
        int x = width, y = height;
        while (y != 0) { int r = x % y; x = y; y = r; }
        e = x == 0 ? Point.Zero : new Point(width / x, height / x);
    }

    public override string ToString()
    {
        return a + " x " + b + " (" + e.X + ":" + e.Y + ")";
    }
}
