/*
 * Stand-in for the game's type dnn (not the real game): a view of an area's map (the gameplay
 * view a7m derives from it, and mv, the view the player uses, from a7m). It holds the area shown (an0/anz), the
 * camera (an9), the zoom (field y), the fog (h), whom the fog is measured from (c), the map
 * projection (d) and the overlay (e), what is under the mouse (an2, an1) and where a map point
 * lands on screen (vq).
 */
using Microsoft.Xna.Framework;

public class dnn : euz
{
    /// <summary>Map units to pixels at zoom 1, across and down.</summary>
    const float TileWidth = 64f, TileHeight = 32f;

    /// <summary>The zoom factor.</summary>
    public float y = 1f;

    /// <summary>Whom the fog is measured from.</summary>
    public bag c = new bag();

    /// <summary>How map points become screen points.</summary>
    public Projection d = new Projection();

    /// <summary>The overlay drawn over the map.</summary>
    public Overlay e = new Overlay();

    /// <summary>The fog of war.</summary>
    public bnd h = new bnd();

    /// <summary>The entity and the tile under the mouse, as the last frame found them.</summary>
    public b0b m_hovered;
    public ak1 m_hoveredTile;

    private readonly Camera camera = new Camera();
    private aud area;
    private bw7 drawer;

    /// <summary>The camera.</summary>
    public Camera an9() { return camera; }

    /// <summary>Shows an area.</summary>
    public void an0(aud value) { area = value; }

    /// <summary>The area shown, or null.</summary>
    public aud anz() { return area; }

    /// <summary>What entities are drawn with.</summary>
    public void aoa(bw7 value) { drawer = value; }

    /// <summary>The entity under the mouse, or null.</summary>
    public b0b an2() { return m_hovered; }

    /// <summary>The tile under the mouse, or null.</summary>
    public ak1 an1() { return m_hoveredTile; }

    /// <summary>Where a map point lands on the view, relative to the camera's centre, at the zoom.</summary>
    public Vector2 vq(float x, float yAt, float z)
    {
        var at = camera.t1();
        return new Vector2((x - at.X) * TileWidth * y, ((yAt - at.Y) * TileHeight - z) * y);
    }

    /// <summary>The camera: its position (Z the height), the box it is kept in, and the entity it
    /// follows (ae0, ae1 stops); while it follows one, it stands where that one stands. Moved
    /// (t2), it stands where it was moved and follows no one.</summary>
    public class Camera
    {
        private Vector3 at;
        private Vector2 corner, size;
        private bool kept;
        private b0b followed;

        public Vector3 t1() { return followed != null ? followed.aj() : at; }

        /// <summary>Follows an entity (the speed is how fast the game's camera glides there; the stand-in's is there at once).</summary>
        public void ae0(b0b target, float speed, bool instant)
        {
            if (target != null) t2(target.aj());
            followed = target;
        }

        /// <summary>Stops following.</summary>
        public void ae1()
        {
            if (followed != null) at = followed.aj();
            followed = null;
        }

        /// <summary>Moves the camera, which stops following; while kept, it stays inside the box.</summary>
        public void t2(Vector3 value)
        {
            if (kept) value = new Vector3(MathHelper.Clamp(value.X, corner.X, corner.X + size.X), MathHelper.Clamp(value.Y, corner.Y, corner.Y + size.Y), value.Z);
            at = value;
            followed = null;
        }

        public Vector2 t4() { return corner; }
        public void t5(Vector2 value) { corner = value; }
        public Vector2 t6() { return size; }
        public void t7(Vector2 value) { size = value; }

        /// <summary>Whether the camera is kept inside its box.</summary>
        public void t9(bool value) { kept = value; }
    }

    /// <summary>The projection's switches: a (rounded to whole pixels) and c (snapped to tiles).</summary>
    public class Projection
    {
        private bool rounded, snapped;

        public void a(bool value) { rounded = value; }
        public void c(bool value) { snapped = value; }
    }

    /// <summary>The overlay; a is whether it is shown.</summary>
    public class Overlay
    {
        public bool a = true;
    }
}
