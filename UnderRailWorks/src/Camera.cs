/*
 * Reads and moves the camera of the gameplay view, which it reaches through Hud.Current and
 * reflected fields. Every member returns a neutral value or does nothing while that view is not
 * open. Position and CenterOn first call FitToArea so the camera box covers the whole map. FitSoon
 * makes Tick repeat that fit on its next thirty calls, because the area reports its size only once
 * a map is set up.
 */
namespace UnderRailWorks;

using Microsoft.Xna.Framework;
using System;
using System.Reflection;

/// <summary>
/// The camera over the current zone.
/// </summary>
public static class Camera
{
    private static readonly FieldInfo ViewField =
        typeof(ci3).GetField("m_t", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? typeof(ci3).GetField("t", BindingFlags.Instance | BindingFlags.NonPublic);

    // Field, not property, on the gameplay view.
    private static readonly FieldInfo ZoomField =
        typeof(dnn).GetField("y", BindingFlags.Instance | BindingFlags.Public
            | BindingFlags.NonPublic);

    /// <summary>
    /// Both the plain and the escaped field name are tried; if neither is found, Tile returns zero.
    /// </summary>
    private static readonly FieldInfo TileField =
        typeof(a7m).GetField("as", BindingFlags.Instance | BindingFlags.NonPublic)
        ?? typeof(a7m).GetField("@as", BindingFlags.Instance | BindingFlags.NonPublic);

    private static dnn View => Hud.Current == null || ViewField == null
        ? null : ViewField.GetValue(Hud.Current) as dnn;

    /// <summary>The center on screen, null when the gameplay view is not open.</summary>
    public static Vector2? Center
    {
        get
        {
            var p = View?.an9()?.t1();
            return p == null ? null : new Vector2(p.Value.X, p.Value.Y);
        }
        set
        {
            var cam = View?.an9();
            if (cam == null || value == null)
                return;
            // Example: setting Center to (10, 20) at height 5 moves the camera to (10, 20, 5).
            // Unlike Position, no fit is done first.
            var z = cam.t1().Z;
            cam.t2(new Vector3(value.Value.X, value.Value.Y, z));
        }
    }

    /// <summary>Points the camera at a character.</summary>
    public static void CenterOn(Character c)
    {
        var cam = View?.an9();
        if (cam == null || c == null)
            return;
        FitToArea();
        var entity = c.Entity;
        // The entity's own position is used when there is one; otherwise the character's stored
        // position.
        cam.t2(entity != null ? entity.aj() : new Vector3(c.Position.X, c.Position.Y, c.Position.Z));
    }

    /// <summary>The camera in map units. Z is the height above the ground, null when the gameplay view is not open.</summary>
    public static Vector3? Position
    {
        get => View?.an9()?.t1();
        set
        {
            var cam = View?.an9();
            if (cam == null || value == null)
                return;
            FitToArea();
            cam.t2(value.Value);
        }
    }

    /// <summary>Card line: the camera box and the zone size in tiles.</summary>
    internal static string BoxText
    {
        get
        {
            var cam = View?.an9();
            var area = View?.anz();
            // Example output: "3,4-40,30 area 64x64"; "?" without a camera and "none" without an
            // area.
            return cam == null ? "?" :
                cam.t4().X + "," + cam.t4().Y + "-" + cam.t6().X + "," + cam.t6().Y +
                " area " + (area == null ? "none" :
                    UnderRailWorks.Internal.UnderrailDropdownScroll.W(area.n()) + "x" +
                    UnderRailWorks.Internal.UnderrailDropdownScroll.H(area.n()));
        }
    }

    // Counted down in Tick, the area only reports its size once a map is set up.
    private static int fitFrames;

    internal static void FitSoon() => fitFrames = 30;
    internal static void Tick()
    {
        // Each call fits once, so FitSoon covers the next 30 calls.
        if (fitFrames > 0)
        {
            fitFrames--;
            FitToArea();
        }
    }

    /// <summary>
    /// Resets the camera box to the whole area when it no longer covers it.
    /// </summary>
    internal static void FitToArea()
    {
        var cam = View?.an9();
        var area = View?.anz();
        if (cam == null || area == null)
            return;
        var size = cam.t6();
        int mapW = UnderRailWorks.Internal.UnderrailDropdownScroll.W(area.n()),
            mapH = UnderRailWorks.Internal.UnderrailDropdownScroll.H(area.n());
        // Example: a t6 of 40x30 in a 64x64 area is reset to (0,0) and 64x64. A box at least the
        // map size on both axes is left as it is.
        if (size.X >= mapW && size.Y >= mapH)
            return;
        cam.t5(new Vector2(0, 0));
        cam.t7(new Vector2(mapW, mapH));
        UnderRailWorks.Internal.Log.Write("camera: kept inside the area again (" + mapW + "x" + mapH + ")");
    }

    /// <summary>How high above the ground the camera sits, 0 when the gameplay view is not open.</summary>
    public static float Height => View?.an9()?.t1().Z ?? 0f;

    /// <summary>
    /// The zoom level, 1 when the gameplay view is not open.
    /// </summary>
    public static float Zoom
    {
        // Convert.ToSingle accepts whatever numeric type the field holds; a missing field also
        // gives 1.
        get => View == null || ZoomField == null
            ? 1f : Convert.ToSingle(ZoomField.GetValue(View));
    }

    // Tile size in pixels unzoomed, both 0 outside a zone: twice the view's half tile, the field
    // TileMarks reads too.
    private static Vector2 Tile()
    {
        var grid = View as a7m;
        if (grid == null || TileField == null)
            return Vector2.Zero;
        var ts = TileField.GetValue(grid);
        // Any other value gives zero, which makes TileWidth and TileHeight zero too.
        return ts is esj s
            ? 2 * new Vector2(UnderRailWorks.Internal.UnderrailDropdownScroll.W(s), UnderRailWorks.Internal.UnderrailDropdownScroll.H(s))
            : Vector2.Zero;
    }

    /// <summary>Screen size of one tile, 0 outside a zone.</summary>
    public static float TileWidth => Tile().X * Zoom;
    /// <summary>
    /// Example: 64x32 tiles at zoom 2 give 128 and 64.
    /// </summary>
    public static float TileHeight => Tile().Y * Zoom;

    /// <summary>The play area in screen pixels, zero size when the gameplay view is not open.</summary>
    public static Point ViewSize
        => View == null ? Point.Zero
           : new Point(
               UnderRailWorks.Internal.UnderrailDropdownScroll.W(((euz)View).a3()),
               UnderRailWorks.Internal.UnderrailDropdownScroll.H(((euz)View).a3()));

    /// <summary>Makes the camera follow a character, the player when none is given.</summary>
    public static void Follow(Character c)
    {
        var board = bpo.GetService<ps>()?.akx();
        if (board == null) return;
        if (c == null || c.Entity == null)
        {
            // Without a usable character, ae1 is called and then the player is followed when there
            // is one.
            board.ae1();
            var player = World.Player;
            if (player != null)
                board.ae0(player.Entity, FollowSpeed, false);
            return;
        }
        board.ae0(c.Entity, FollowSpeed, false);
    }

    // Speed the camera follows with.
    private const float FollowSpeed = 3f;
}
