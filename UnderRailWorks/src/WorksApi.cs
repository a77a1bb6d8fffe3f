/*
 * What a mod may ask of Works about the game it runs in: the game's version, the one this Works
 * was made for, and the parts of Works that didn't start.
 */
using System.Collections.Generic;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    public static class WorksApi
    {
        /// <summary>The running game's version, as it says it itself (null before it has one).</summary>
        public static string GameVersion => dm9.d == null ? null : dm9.d.ToString();

        /// <summary>The game version this Works was made for.</summary>
        public const string MadeForGameVersion = "1.3.1.2";

        /// <summary>The parts of Works whose hooks failed to go in: the game's own behaviour is used there.</summary>
        public static IList<string> Unavailable { get { lock (WorksHealth.Failed) return WorksHealth.Failed.ToArray(); } }
    }
}
