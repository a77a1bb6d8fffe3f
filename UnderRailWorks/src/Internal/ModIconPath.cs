/*
 * Turns an optional icon name given by a mod into a file path kept inside the mod's folder,
 * falling back to icon.png and reporting why a named icon was passed over. Check vets a file by
 * its size on disk and by the width and height that PngSize reads from its first 24 bytes.
 */
using System;
using System.IO;

// Finds a mod's icon picture inside the mod's folder and checks that it is a PNG of an acceptable size.
namespace UnderRailWorks.Internal
{
    internal static class ModIconPath
    {
        internal const string Default = "icon.png";
        /// <summary>
        /// 4 &lt;&lt; 20 bytes, reported as 4096 KB in Check's message.
        /// </summary>
        internal const long MaxBytes = 4L << 20;
        internal const int MaxSide = 2048;

        // The named icon inside the folder, else the folder's icon.png; null means none.
        // problem tells why a named icon wasn't used.
        internal static string Resolve(string folder, string iconKey, out string problem)
        {
            problem = null;
            if (string.IsNullOrEmpty(folder)) return null;
            if (!string.IsNullOrWhiteSpace(iconKey))
            {
                // Both slash kinds are turned into this system's separator, so a name written with
                // either one resolves.
                var name = iconKey.Trim().Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                string path = null;
                // Rooted names and names containing a colon are refused before any combining.
                if (Path.IsPathRooted(name) || name.IndexOf(':') >= 0) problem = "icon \"" + iconKey + "\" isn't a path inside the mod's folder";
                else
                {
                    try
                    {
                        // GetFullPath resolves ".." first, so "../x.png" is caught. The trailing
                        // separator keeps a sibling such as "foo2" from matching the folder "foo";
                        // case is ignored.
                        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        path = Path.GetFullPath(Path.Combine(folder, name));
                        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            problem = "icon \"" + iconKey + "\" is outside the mod's folder";
                            path = null;
                        }
                    }
                    catch (Exception e) { problem = "icon \"" + iconKey + "\": " + e.Message; path = null; }
                }
                if (path != null)
                {
                    var found = Existing(path);
                    if (found != null) return found;
                    // A named icon that is missing still falls back to icon.png, and the problem
                    // is kept for the caller.
                    problem = "icon \"" + iconKey + "\": no such file";
                }
            }
            return Existing(Path.Combine(folder, Default));
        }

        /// <summary>
        /// A file with ".old" appended is used when the plain name doesn't exist.
        /// </summary>
        private static string Existing(string path) => File.Exists(path) ? path : File.Exists(path + ".old") ? path + ".old" : null;

        // The width and height from the PNG header; false when the bytes don't start a PNG.
        internal static bool PngSize(byte[] head, out int width, out int height)
        {
            width = height = 0;
            var magic = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };
            if (head == null || head.Length < 24) return false;
            // The first eight bytes must equal the fixed signature, and bytes 12 to 15 must spell
            // the IHDR chunk type.
            for (int i = 0; i < 8; i++) if (head[i] != magic[i]) return false;
            if (head[12] != 'I' || head[13] != 'H' || head[14] != 'D' || head[15] != 'R') return false;
            // Big-endian: the bytes 0, 0, 1, 0 give 256.
            width = head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19];
            height = head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23];
            // A zero side, or a top byte of 128 or more that makes the int negative, is rejected.
            return width > 0 && height > 0;
        }

        // What's wrong with the picture, or null when it is one.
        internal static string Check(string path, out int width, out int height)
        {
            width = height = 0;
            try
            {
                var info = new FileInfo(path);
                // Checked in order: empty file, size limit, then header and pixel limit.
                if (info.Length == 0) return "the file is empty";
                if (info.Length > MaxBytes) return "the file is " + (info.Length / 1024) + " KB (at most " + (MaxBytes / 1024) + " KB)";
                var head = new byte[24];
                int got;
                // Fewer than 24 bytes from a single Read counts as not a PNG.
                using (var read = File.OpenRead(path)) got = read.Read(head, 0, head.Length);
                if (got < head.Length || !PngSize(head, out width, out height)) return "not a PNG picture";
                if (width > MaxSide || height > MaxSide) return width + " x " + height + " pixels (at most " + MaxSide + " on a side; 256 x 256 is the usual size)";
                return null;
            }
            catch (Exception e) { return e.Message; }
        }
    }
}
