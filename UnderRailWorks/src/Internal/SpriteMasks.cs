/*
 * Tests whether a drawn layer covers a given screen point, and measures how much two layers
 * overlap. Solid(layer) hands the layer's bounds, source rectangle and flip to Hit. Hit maps the
 * point into texture coordinates and recurses through the three fields read by reflection. The
 * texel check prefers alpha bits read from the texture and cached per texture, and falls back to a
 * bit mask from a service only when those can't be read. Overlap samples a grid with the same
 * test.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal
{
    // Whether a sprite covers a screen pixel: from the texture's own pixels where they can be read, else from the game's hit mask.
    internal static class SpriteMasks
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        static readonly FieldInfo BaseField = typeof(by8).GetField("d", Any);
        static readonly FieldInfo Over1 = typeof(by8).GetField("f", Any);
        static readonly FieldInfo Over2 = typeof(by8).GetField("g", Any);
        static readonly FieldInfo NoMask = typeof(ecg).GetField("a", Any);

        /// <summary>
        /// Keyed weakly, so a texture's cached bits go when the texture is collected. A failed read
        /// is cached too, as a Bits holding null, so it isn't retried.
        /// </summary>
        static readonly ConditionalWeakTable<Texture2D, Bits> read = new ConditionalWeakTable<Texture2D, Bits>();

        internal static bool Solid(a2f layer, int x, int y)
        {
            if (layer == null || layer.d == null) return false;
            return Hit(layer.d, Layers.Bounds(layer), Layers.Source(layer), Layers.Flip(layer), x, y, 0);
        }

        static bool Hit(chf sprite, Rectangle dest, Rectangle source, SpriteEffects flip, int x, int y, int depth)
        {
            // A depth above 3 reads as no hit, which bounds the recursion.
            if (sprite == null || depth > 3) return false;
            // A composed sprite: its base, then the layers drawn over it.
            if (sprite is by8 composed)
            {
                // The base is tested with the caller's rectangles, the two layers drawn over it
                // with their own; the first hit wins.
                if (Hit(BaseField.GetValue(composed) as chf, dest, source, flip, x, y, depth + 1)) return true;
                foreach (var field in new[] { Over1, Over2 })
                {
                    var over = field.GetValue(composed) as a2f;
                    if (over != null && over.d != null && Hit(over.d, Layers.Bounds(over), Layers.Source(over), Layers.Flip(over), x, y, depth + 1)) return true;
                }
                return false;
            }
            if (dest.Width <= 0 || dest.Height <= 0 || source.Width <= 0 || source.Height <= 0) return false;
            if (x < dest.Left || x >= dest.Right || y < dest.Top || y >= dest.Bottom) return false;
            // Scaled from destination to source in long so the product can't overflow. A
            // destination 200 wide at X 100, a source 100 wide and x 150 give u 25, and a
            // horizontal flip makes it 74.
            int u = (int)((long)(x - dest.X) * source.Width / dest.Width);
            int v = (int)((long)(y - dest.Y) * source.Height / dest.Height);
            if ((flip & SpriteEffects.FlipHorizontally) != 0) u = source.Width - 1 - u;
            if ((flip & SpriteEffects.FlipVertically) != 0) v = source.Height - 1 - v;
            Texture2D texture;
            // An exception while getting the texture counts as a hit, while a null texture counts
            // as a miss.
            try { texture = sprite.a(); }
            catch { return true; }
            if (texture == null) return false;
            return Solid(texture, source.X + u, source.Y + v);
        }

        static bool Solid(Texture2D texture, int tx, int ty)
        {
            // Texels outside the texture are misses. Readable pixels decide first, and with
            // neither pixels nor a mask the whole rectangle counts as covered.
            if (tx < 0 || ty < 0 || tx >= texture.Width || ty >= texture.Height) return false;
            var pixels = Pixels(texture);
            if (pixels != null) return pixels.Get(ty * texture.Width + tx);
            var mask = Mask(texture);
            if (mask == null) return true;
            // A cell size that isn't positive is taken as 8. With cell size 8, tx 20 and ty 9 fall
            // in column 2, row 1; with d at 10 that is bit 12, the fifth bit from the top of byte
            // 1.
            int cell = mask.c <= 0 ? 8 : mask.c;
            int column = tx / cell, row = ty / cell;
            if (column >= mask.d || row >= mask.e) return false;
            int bit = row * mask.d + column;
            return bit / 8 < mask.b.Length && (mask.b[bit / 8] & (0x80 >> (bit % 8))) != 0;
        }

        static ecg Mask(Texture2D texture)
        {
            try
            {
                var masks = bpo.GetService<cne>();
                var mask = masks == null ? null : masks.u0(texture);
                // A mask flagged through the reflected field, or one without bytes, counts as
                // none, as does any exception.
                return mask == null || (bool)NoMask.GetValue(mask) || mask.b == null ? null : mask;
            }
            catch { return null; }
        }

        // The texture's pixels, opaque or not, read once; null where they can't be read (render targets, other formats, huge textures).
        static BitArray Pixels(Texture2D texture)
        {
            if (read.TryGetValue(texture, out var bits)) return bits.Value;
            bits = new Bits();
            try
            {
                long count = (long)texture.Width * texture.Height;
                // Only Color textures that aren't render targets and hold at most 4096x4096
                // (16,777,216) texels are read; all others get null.
                if (!(texture is RenderTarget2D) && texture.Format == SurfaceFormat.Color && count <= 4096L * 4096)
                {
                    var colors = new Color[count];
                    texture.GetData(colors);
                    var solid = new BitArray((int)count);
                    // A texel with alpha 32 or more counts as solid. Bits run row by row, matching
                    // the ty * Width + tx index in Solid(texture).
                    for (int i = 0; i < colors.Length; i++)
                        if (colors[i].A >= 32) solid[i] = true;
                    bits.Value = solid;
                }
            }
            catch { bits.Value = null; }
            // Reached on success and on failure alike, so each texture is read at most once.
            read.Add(texture, bits);
            return bits.Value;
        }

        // How many sample points, every step pixels across where both layers' bounds meet, both layers cover.
        internal static int Overlap(a2f first, a2f second, int step)
        {
            if (first == null || second == null) return 0;
            var both = Rectangle.Intersect(Layers.Bounds(first), Layers.Bounds(second));
            if (both.Width <= 0 || both.Height <= 0) return 0;
            // A step below 1 is taken as 1.
            if (step < 1) step = 1;
            int count = 0;
            // Samples start half a step in, so step 4 over a 10 by 10 overlap tests 4 points, at
            // offsets 2 and 6 on each axis.
            for (int y = both.Top + step / 2; y < both.Bottom; y += step)
                for (int x = both.Left + step / 2; x < both.Right; x += step)
                    if (Solid(first, x, y) && Solid(second, x, y)) count++;
            return count;
        }

        /// <summary>
        /// A wrapper, so that a null result can still be stored and found in the weak table.
        /// </summary>
        sealed class Bits
        {
            public BitArray Value;
        }
    }
}
