/*
 * Stand-in for the game's type bt4 (not the real game): a place in a zone: an area's name a() and
 * a point in it b(); f() says it as text.
 */
using Microsoft.Xna.Framework;

public class bt4
{
    private readonly string area;
    private readonly Vector3 at;

    public bt4(string area, Vector3 at)
    {
        this.area = area;
        this.at = at;
    }

    /// <summary>The area's name.</summary>
    public string a() { return area; }

    /// <summary>The point in the area.</summary>
    public Vector3 b() { return at; }

    /// <summary>The place as text: "area (x, y)".</summary>
    public string f() { return area + " (" + at.X + ", " + at.Y + ")"; }
}
