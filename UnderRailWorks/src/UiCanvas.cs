/*
 * Wraps a cp9 draw context. Every drawing call goes by reflection through the context's b()
 * object, with Fill and Frame built on DrawTexture and Text on ob.xb.
 */
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
    /// <summary>
    /// The engine's 2D surface handed to a custom element's paint delegate.
    /// </summary>
    public sealed class UiCanvas {
        private static readonly MethodInfo DrawStringMethod = typeof(ob).GetMethod("xb");
        internal cp9 Context;
        /// <summary>
        /// One white texture shared by all canvases; the color argument tints it to any flat
        /// colour.
        /// </summary>
        private static Texture2D white;

        internal UiCanvas() {
        }

        public Rectangle Bounds { get; internal set; }

        public GraphicsDevice Device {
            get {
                return DrawContexts.Device(Context);
            }
        }

        public void DrawTexture(Texture2D texture, Rectangle area, Color color) {
            Ui.DrawRectMethod.Invoke(Context.b(), new object[] { texture, area, color });
        }

        /// <summary>One flat rectangle.</summary>
        public void Fill(Rectangle area, Color color) {
            GraphicsDevice device = Device;
            // Recreated when it is disposed or was made for another device, since a texture
            // belongs to the device that created it.
            if (white == null || white.IsDisposed || white.GraphicsDevice != device) {
                white = new Texture2D(device, 1, 1);
                white.SetData(new[] { Color.White });
            }
            DrawTexture(white, area, color);
        }

        public void Text(string text, int x, int y, Color color) {
            SpriteFont font = Ui.DefaultFontFace();
            // Nothing is drawn for null or empty text, or when no default font is available.
            if (font == null || string.IsNullOrEmpty(text)) {
                return;
            }
            DrawStringMethod.Invoke(Context.b(),
                new object[] { font, text, new Vector2(x, y), color });
        }

        /// <summary>The element's outline, one line at a time.</summary>
        public void Frame(Rectangle r, Color color) {
            // Example: r = (10, 10, 5, 3) fills rows y = 10 and y = 12 and columns x = 10 and x =
            // 14, each one pixel thick; corner pixels are drawn twice.
            Fill(new Rectangle(r.X, r.Y, r.Width, 1), color);
            Fill(new Rectangle(r.X, r.Bottom - 1, r.Width, 1), color);
            Fill(new Rectangle(r.X, r.Y, 1, r.Height), color);
            Fill(new Rectangle(r.Right - 1, r.Y, 1, r.Height), color);
        }
    }
}
