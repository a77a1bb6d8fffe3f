/*
 * Switches the game between an uncapped loop and a fixed timestep at the configured rate, and
 * keeps the game object so Reapply can apply the current settings again.
 */
using System;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    public static class FrameRate
    {
        /// <summary>
        /// Set only by Apply while the fix is enabled; until then it is null, and Reapply does
        /// nothing.
        /// </summary>
        private static Game current;

        public static void Reapply()
        {
            if (current != null) Apply(current);
        }

        // either no fixed timestep (VSync or uncapped) or a fixed timestep at the configured cap
        public static void Apply(object instance)
        {
            try
            {
                Game game = instance as Game;
                if (game == null || !FixSettings.FrameRateFix) return;
                current = game;
                int fps = FixSettings.MaxFps;
                if (fps <= 0)
                {
                    game.IsFixedTimeStep = false;
                }
                else
                {
                    game.IsFixedTimeStep = true;
                    // Ticks are 100 ns, so 60 fps gives 10,000,000 / 60 = 166,666 ticks, about
                    // 16.67 ms; integer division rounds down.
                    game.TargetElapsedTime = TimeSpan.FromTicks(10000000L / fps);
                }
                Log.Write("frame rate: " + (fps <= 0 ? "no fixed timestep (VSync or uncapped)" : "fixed at " + fps + " per second"));
            }
            catch (Exception e) { Log.Warn("frame rate: " + e.Message); }
        }
    }
}
