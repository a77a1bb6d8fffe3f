/*
 * Turns each mod's picture into textures for the mods screen. For resolves the mod's icon through
 * ModIconPath and tries it, then falls back to the Works logo. Load caches textures by path and
 * size, checked against the file's last-write time. On a miss it decodes the file once and
 * rebuilds every size given to Want plus the one asked for, so Want should come before the first
 * For. Warnings pass through Tell, which logs each distinct key once. The cache owns every texture
 * and disposes it when replaced or on Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// The pictures on the mods screen: each mod's own icon where it has one, UnderRailWorks's otherwise.
    /// 
    /// Each picture is decoded once and scaled to every size the screen wants, and the results are
    /// cached until the file changes.
    /// </summary>
    internal static class ModIcons
    {
        sealed class Entry
        {
            public Texture2D Texture;
            public DateTime Stamp;
            public int Pixels;
        }

        /// <summary>
        /// Keyed "path|pixels", case-insensitive, so each size of a picture is its own entry.
        /// </summary>
        static readonly Dictionary<string, Entry> cache = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Warning keys already logged; they are kept for the life of the process.
        /// </summary>
        static readonly HashSet<string> told = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Empty until Want is called, and then each Load makes only the size asked for.
        /// </summary>
        static int[] sizes = new int[0];

        /// <summary>
        /// The pixel sizes the screen will ask for, so that one decode of a picture makes all of them.
        /// </summary>
        internal static void Want(params int[] pixels) { sizes = pixels.Distinct().ToArray(); }

        internal static string WorksLogo
        {
            get
            {
                string dir = null;
                // The assembly's location can throw or be empty, and either way the logo beside it
                // is skipped.
                try { dir = Path.GetDirectoryName(typeof(ModIcons).Assembly.Location); }
                catch { }
                string beside = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "logo.png");
                // A logo next to the assembly wins over the one from WorksHome.
                return beside != null && File.Exists(beside) ? beside : WorksHome.File("logo.png");
            }
        }

        internal static Texture2D For(ModInfo mod, int pixels, bool row)
        {
            string refusal;
            string picture = ModIconPath.Resolve(mod.Folder, mod.IconKey, out refusal);
            // A refusal with a picture still set means the mod's icon.png is used anyway, so the
            // warning names which picture is shown.
            if (refusal != null)
                Tell(mod.Id + "|" + refusal, "mods screen: " + mod.Id + "/mod.json: " + refusal + (picture != null ? "; its icon.png is shown" : "; the Works logo is shown"));

            var own = picture == null ? null : Load(picture, pixels, mod.Id, row);
            if (own != null) return own;

            var fallback = Load(WorksLogo, pixels, null, row);
            // Debug lines are written only for single lookups, not for row drawing, which can
            // repeat often.
            if (fallback != null && !row) Log.Debug("mods screen: icon " + mod.Id + ": the Works logo (" + (picture == null ? "it has no icon.png" : "its icon couldn't be used") + ")");
            return fallback;
        }

        // A cached texture is used while its file is unchanged; otherwise the picture is decoded once
        // and every wanted size is made from it.
        static Texture2D Load(string path, int pixels, string mod, bool row)
        {
            DateTime stamp;
            // An unreadable time becomes MinValue, so a file whose time can never be read still
            // matches its cached entry.
            try { stamp = File.GetLastWriteTimeUtc(path); } catch { stamp = DateTime.MinValue; }
            string key = path + "|" + pixels;
            Entry found;
            if (cache.TryGetValue(key, out found))
            {
                // A disposed texture is treated as missing even when the time and size match.
                if (found.Stamp == stamp && found.Pixels == pixels && found.Texture != null && !found.Texture.IsDisposed)
                {
                    if (mod != null && !row) Log.Debug("mods screen: icon " + mod + ": " + Path.GetFileName(path) + " " + found.Texture.Width + "x" + found.Texture.Height + " px (cached)");
                    return found.Texture;
                }
                // The stale texture is disposed before a new one is made, because the cache is its
                // only owner.
                if (found.Texture != null) found.Texture.Dispose();
                cache.Remove(key);
            }
            string who = mod ?? "the Works logo";
            string refusal = ModIconPath.Check(path, out _, out _);
            if (refusal != null)
            {
                // The warning key carries the file's time, so a file that is changed and still
                // refused warns again.
                Tell(path + "|" + stamp.Ticks + "|" + refusal, "mods screen: " + who + ": icon " + path + ": " + refusal + (mod != null ? "; the Works logo is shown" : string.Empty));
                return null;
            }
            var graphics = AssetStore.Device;
            // Without a graphics device nothing is decoded and the caller falls back.
            if (graphics == null) return null;

            Texture2D source = null;
            try
            {
                using (var stream = File.OpenRead(path))
                    source = Texture2D.FromStream(graphics, stream);

                var full = new Color[source.Width * source.Height];
                source.GetData(full);

                Texture2D made = null;
                // The requested size is added when it isn't among the wanted sizes, so made is
                // always set on success.
                foreach (var size in sizes.Contains(pixels) ? sizes : sizes.Concat(new[] { pixels }).ToArray())
                {
                    string name = path + "|" + size;
                    Entry old;
                    if (cache.TryGetValue(name, out old))
                    {
                        // Entries for other sizes of the same path are replaced from this decode,
                        // and their old textures are disposed first.
                        if (old.Texture != null) old.Texture.Dispose();
                        cache.Remove(name);
                    }
                    int tw, th;
                    var shrunk = Scale(full, source.Width, source.Height, size, out tw, out th);
                    var texture = new Texture2D(graphics, tw, th);
                    texture.SetData(shrunk);
                    cache[name] = new Entry { Texture = texture, Stamp = stamp, Pixels = size };
                    if (size == pixels) made = texture;
                    if (mod != null) Log.Debug("mods screen: icon " + mod + ": " + Path.GetFileName(path) + " " + source.Width + "x" + source.Height + ", shown at " + tw + "x" + th + " px");
                }
                return made;
            }
            catch (Exception e)
            {
                Tell(path + "|" + stamp.Ticks + "|decode", "mods screen: " + who + ": icon " + path + ": couldn't be read as a picture (" + e.Message + ")" + (mod != null ? "; the Works logo is shown" : string.Empty));
                return null;
            }
            finally
            {
                // The full-size texture is always disposed; only the scaled copies stay, owned by
                // the cache.
                if (source != null) source.Dispose();
            }
        }

        // Box average: every source pixel inside a target pixel's share, weighted by its alpha - without
        // the weighting a picture with a transparent surround shrinks into a dark fringe.
        static Color[] Scale(Color[] px, int w, int h, int pixels, out int tw, out int th)
        {
            int longest = Math.Max(w, h);
            // The longest side becomes pixels and the other keeps the ratio: 300x200 at 64 gives
            // 64x42, since 64*200/300 is 42.67, rounded down.
            tw = Math.Max(1, pixels * w / longest);
            th = Math.Max(1, pixels * h / longest);
            var outPx = new Color[tw * th];
            for (int y = 0; y < th; y++)
            {
                // The long casts keep the products from overflowing. Max makes each target pixel
                // read at least one source pixel, so n is never zero even when scaling up: a 16 px
                // source at 64 gives columns 0 to 1 for the first four target pixels.
                int sy0 = (int)((long)y * h / th), sy1 = Math.Max(sy0 + 1, (int)((long)(y + 1) * h / th));
                for (int x = 0; x < tw; x++)
                {
                    int sx0 = (int)((long)x * w / tw), sx1 = Math.Max(sx0 + 1, (int)((long)(x + 1) * w / tw));
                    long r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int sy = sy0; sy < sy1; sy++)
                        for (int sx = sx0; sx < sx1; sx++)
                        {
                            var p = px[sy * w + sx];
                            r += (long)p.R * p.A; g += (long)p.G * p.A; b += (long)p.B * p.A; a += p.A; n++;
                        }
                    // Colour is divided by 255 and by every pixel counted: opaque red
                    // (255,0,0,255) beside a transparent pixel of any colour gives (127,0,0,127),
                    // so the transparent pixel's colour adds nothing.
                    outPx[y * tw + x] = new Color((int)(r / 255 / n), (int)(g / 255 / n), (int)(b / 255 / n), (int)(a / n));
                }
            }
            return outPx;
        }

        static void Tell(string key, string line)
        {
            // HashSet.Add returns false for a key already seen, so each warning is logged once.
            if (told.Add(key)) Log.Warn(line);
        }

        internal static void Release()
        {
            // Every texture still alive is disposed, so none handed out earlier may be used after
            // this.
            foreach (var e in cache.Values)
                if (e.Texture != null && !e.Texture.IsDisposed) e.Texture.Dispose();
            cache.Clear();
        }
    }
}
