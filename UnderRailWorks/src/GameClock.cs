/*
 * Reads world time, turn time and the pause flag from game services. The times are zero when the
 * service or its state is absent.
 */
using System;

namespace UnderRailWorks
{
    public static class GameClock
    {
        public static TimeSpan WorldTime { get { var s = State; return s == null ? TimeSpan.Zero : s.p(); } }
        public static TimeSpan TurnTime { get { var s = State; return s == null ? TimeSpan.Zero : s.o(); } }

        /// <summary>
        /// Turn time in seconds divided by 5, so 12.5 seconds gives 2.5.
        /// </summary>
        public static double Turns { get { return TurnTime.TotalSeconds / 5.0; } }

        public static bool Paused
        {
            get { var p = bpo.GetService<ps>(); return p != null && p.ak4(); }
        }

        static cyt State
        {
            get { var wm = bpo.GetService<cnk>(); return wm == null ? null : wm.aqu(); }
        }
    }
}
