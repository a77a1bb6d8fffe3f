/*
 * Lets mods open and close the game's monitor windows for the player and subscribe to ViewChanged.
 * MonitorHooks raises ViewChanged with a MonitorView when a character opens or closes one.
 */
using System;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A computer or security monitor window put up for a Character.</summary>
    public sealed class MonitorView
    {
        internal MonitorView() { }

        public Character Character { get; internal set; }
        public WorldObject Monitor { get; internal set; }
        /// <summary>
        /// True when the window opened, false when it closed.
        /// </summary>
        public bool Started { get; internal set; }
    }

    /// <summary>
    /// The displays around the game: computer terminals and security monitors.
    /// </summary>
    public static class Monitors
    {
        /// <summary>Put up the window a monitor opens, for the player.</summary>
        public static bool Show(WorldObject monitor)
        {
            // Returns false without opening anything when the monitor is null, its entity lacks
            // the akr aspect, the player has no entity, the presenter service is missing, or
            // Simulation refuses.
            var aspect = monitor == null ? null : monitor.Entity.GetAspect<bim>() as akr;
            var player = World.Player;
            var character = player == null ? null : player.Entity as c5x;
            var presenter = bpo.GetService<ps>() as dka;
            if (aspect == null || character == null || presenter == null || Simulation.Refuses("Monitors.Show")) return false;
            presenter.a(character, aspect);
            return true;
        }

        /// <summary>Close whatever monitor window is up.</summary>
        public static void Close()
        {
            var presenter = bpo.GetService<ps>() as dka;
            // Does nothing when the presenter service is missing or Simulation refuses.
            if (presenter != null && !Simulation.Refuses("Monitors.Close")) presenter.anb(null);
        }

        public static readonly Hook<Action<MonitorView>> ViewChanged = new Hook<Action<MonitorView>>("Monitors.ViewChanged");
    }
}
