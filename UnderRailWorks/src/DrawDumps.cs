/*
 * Copies a picture's pixels, or a clipped part of them, into a new texture and writes that out as
 * a PNG under the works folder, named after the mod and a cleaned picture name. Every failure,
 * from a bad part to a locked file, becomes one warning in the log and a null return instead of an
 * exception.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// Saves pictures' pixels as PNGs, for reading a mod's drawing on its own.
    /// </summary>
    internal static class DrawDumps {
        /// <summary>
        /// A picture's pixels (or one part of them) as a PNG file in the
        /// <c>drawdumps</c> folder, returning the file it wrote, or
        /// <c>null</c> when it can't.
        /// </summary>
        internal static string Save(string mod, Texture2D picture, string name, Rectangle? part) {
            string file = null;
            try {
                // A null part means the whole picture; any part is then clipped to it, so (-10, 0,
                // 20, 5) on a 16x16 picture becomes (0, 0, 10, 5).
                var bounds = part ?? new Rectangle(0, 0, picture.Width, picture.Height);
                bounds = Rectangle.Intersect(bounds, new Rectangle(0, 0, picture.Width, picture.Height));
                // A part that is empty or lies wholly outside throws, and the catch turns that
                // into the warning and null.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                    throw new ArgumentException("the part " + part + " is outside the " + picture.Width
                        + "x" + picture.Height + " picture");
                // GetData needs the buffer length to equal the rectangle's area.
                var pixels = new Color[bounds.Width * bounds.Height];
                picture.GetData(0, bounds, pixels, 0, pixels.Length);
                var safe = new System.Text.StringBuilder();
                // Any character other than a letter, digit, dash, underscore or dot becomes an
                // underscore, so "my pic/1" becomes "my_pic_1"; a null name becomes "picture".
                foreach (var c in name ?? "picture")
                    safe.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' ? c : '_');
                // The same mod and name write the same path, and File.Create truncates, so a later
                // save replaces an earlier one.
                file = WorksHome.File(Path.Combine("drawdumps", mod + "-" + safe + ".png"));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // The copy is sized to the part and disposed once the PNG is written.
                using (var copy = new Texture2D(picture.GraphicsDevice, bounds.Width, bounds.Height)) {
                    copy.SetData(pixels);
                    using (var stream = File.Create(file))
                        copy.SaveAsPng(stream, bounds.Width, bounds.Height);
                }
                Log.Write("drawdump: " + mod + ": " + bounds.Width + "x" + bounds.Height + " written to " + file);
                return file;
            } catch (Exception error) {
                Log.Warn("drawdump: " + mod + ": " + (name ?? "picture") + " couldn't be saved"
                    + (file != null ? " to " + file : string.Empty) + ": " + error.Message);
                return null;
            }
        }
    }
}
