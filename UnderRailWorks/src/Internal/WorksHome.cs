/*
 * Works' own folder: UnderRailWorks.dll's, unless the launcher named another in
 * UNDERRAILWORKS_HOME (it does when the game's base folder is pointed away from it). The log,
 * config\, xna\, bepinex\ and the helper program live here.
 */
using System;
using System.IO;

namespace UnderRailWorks.Internal
{
    internal static class WorksHome
    {
        internal static readonly string Folder = Path.GetFullPath(Environment.GetEnvironmentVariable("UNDERRAILWORKS_HOME") is string home && home.Length > 0
            ? home : Path.GetDirectoryName(typeof(WorksHome).Assembly.Location));

        /// <summary>A file or folder in Works' folder.</summary>
        internal static string File(string relative)
        {
            return Path.Combine(Folder, relative);
        }
    }
}
