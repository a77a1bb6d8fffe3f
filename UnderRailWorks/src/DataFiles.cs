/*
 * Lists every file with one extension below a folder under data/ in the application's base
 * directory, searching all subfolders.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace UnderRailWorks
{
    /// <summary>Finds files under the game's data folder, wherever they live.</summary>
    internal static class DataFiles
    {
        /// <param name="dir">Folder under data/</param>
        /// <param name="ext">Extension, with the dot</param>
        internal static List<string> Under(string dir, string ext)
        {
            string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", dir);
            if (!Directory.Exists(root)) return new List<string>();
            // Root, separator and extension are cut off, so with ext .map the file root/a/b.map
            // becomes a\b; a missing folder gives an empty list.
            return Directory.GetFiles(root, "*" + ext, SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length + 1, f.Length - root.Length - 1 - ext.Length).Replace('/', '\\'))
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
