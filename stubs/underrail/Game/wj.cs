/*
 * Stand-in for the game's type wj (not the real game): the interface style in use (a() is the
 * current one, a(size) makes the one for an interface size current): classic mode (c) or the
 * sized style's fonts, sizes and offsets, as public fields Works reads, some by name.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TimelapseVertigo.Common.Settings;

public class wj
{
    private static wj current = new wj();

    /// <summary>The style's size step (1 is the smallest).</summary>
    public int d = 1;

    /// <summary>The display's tile size, to which menus round.</summary>
    public int g = 32;

    /// <summary>The classic style (fixed sizes and fonts).</summary>
    public bool m_classic = true;

    /// <summary>Fonts.</summary>
    public string hc = "Default";
    public string fo = "Default";
    public string gm = "Default";
    public string g5 = "Default";

    /// <summary>The page scale per axis.</summary>
    public Vector2 g4 = Vector2.One;

    /// <summary>Sizes: a row's width and height, a text box, the scroll bar.</summary>
    public int hp = 265;
    public int hs = 25;
    public esj h8 = new esj(200, 25);
    public esj bm = new esj(26, 100);

    /// <summary>A text box's text offset and size.</summary>
    public Point fg = new Point(4, 4);
    public esj fh = new esj(200, 25);

    /// <summary>The gear cells: cell size, slot size, their looks (f is also a text box's look), the hand pair's origin and size.</summary>
    public esj cs = new esj(64, 64);
    public esj o = new esj(64, 64);
    public Texture2D f;
    public Texture2D cr;
    public Texture2D w;
    public Texture2D x;
    public Point co = new Point(0, 0);
    public esj cp = new esj(64, 64);

    /// <summary>The style in use.</summary>
    public static wj a() { return current; }

    /// <summary>Makes the style for an interface size the one in use: Classic is the classic style,
    /// the others the sized style at their step (Auto and Small 1, Large 2, Huge 3).</summary>
    public static void a(UiSize size)
    {
        current = new wj
        {
            m_classic = size == UiSize.Classic,
            d = size == UiSize.Huge ? 3 : size == UiSize.Large ? 2 : 1,
        };
    }

    /// <summary>Whether the classic style is in use.</summary>
    public bool c() { return m_classic; }
}
