/*
 * A file a mod names (an icon, a sound, a data file, a translation) is relative to the mod's own
 * folder; either slash separates folders.
 */
using System;
using System.IO;

namespace UnderRailWorks.Internal
{
    internal static class ModFiles
    {
        /// <summary>The full path of the mod's file; throws when it isn't there, saying what it was for.</summary>
        internal static string Resolve(WorksMod mod, string file, string what)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (string.IsNullOrEmpty(file)) throw new ArgumentException("no file for the " + what, "file");
            string full = Path.GetFullPath(Path.Combine(mod.Info.Folder, file.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
            if (!File.Exists(full)) throw new FileNotFoundException(mod.Id + ": the " + what + ": no file " + file + " in " + mod.Info.Folder, full);
            return full;
        }
    }
}
