/*
 * Reads the player's progression, and each reader returns an empty or neutral value while no
 * player or player data is loaded. It also declares the hooks through which add-ons observe
 * level-ups and experience gains, or change the experience needed, the points granted and the
 * amounts gained. The readers go through World.Player and its PlayerData, use reflection on e3q
 * for the studied table, and call static methods of c2h for XpFor, MaxLevel and BelowLevelCap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks
{
    /// <summary>
    /// The level and experience rules. What decides them lives behind small
    /// static hooks, so an add-on can change any of it without writing a
    /// transpiler.
    /// </summary>
    public static class Progression
    {
        /// <summary>
        /// Tried as h first, then as m_h; when neither exists it stays null, and StudiedOddities
        /// then always returns an empty table.
        /// </summary>
        private static readonly FieldInfo StudiedField =
            typeof(e3q).GetField("h", BindingFlags.Instance | BindingFlags.NonPublic)
            ?? typeof(e3q).GetField("m_h", BindingFlags.Instance | BindingFlags.NonPublic);

        // -- Reading -------------------------------------------------------

        /// <summary>The player's studied oddities. A copy; empty mid-load.</summary>
        public static IDictionary<string, int> StudiedOddities
        {
            get
            {
                var d = World.Player == null ? null : World.Player.PlayerData;
                if (d == null || StudiedField == null) return new Dictionary<string, int>();
                var s = StudiedField.GetValue(d) as Dictionary<string, int>;
                // The copy uses a case-insensitive comparer, and changing it never touches the
                // game's table; a value that is not a Dictionary<string, int> also yields an empty
                // table.
                return s == null ? new Dictionary<string, int>() : new Dictionary<string, int>(s, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>xp needed for level <paramref name="level"/> today, changes included.</summary>
        public static int XpFor(int level)
        {
            var mine = World.Player;
            var data = mine == null ? null : mine.PlayerData;
            // Without a player or its data the result is 0, not a real threshold. Otherwise the
            // level, data.e() and f() of the av8 ability are passed to c2h.a.
            return data == null ? 0 : c2h.a(level, data.e(), data.BaseAbilities.Get<av8>().f());
        }

        /// <summary>The highest level reachable in this game.</summary>
        public static int MaxLevel { get { return c2h.a(); } }

        /// <summary>False once the player has reached it.</summary>
        public static bool BelowLevelCap
        {
            // Also false when there is no player or its stats are not yet there, so false alone
            // does not mean the cap was reached.
            get { var mine = World.Player; return mine != null && mine.HasStats && mine.Level < c2h.a(); }
        }

        /// <summary>True while studied oddities grant the levels (the stock way).</summary>
        public static bool UsesOdditySystem
        {
            get { var mine = World.Player; var data = mine == null ? null : mine.PlayerData;
                  // False when no data is loaded as well as when data.e() holds another
                  // ExperienceSystem.
                  return data != null && data.e() == ExperienceSystem.StudiedOddities; }
        }

        // -- The beats the game plays --------------------------------------

        /// <summary>The player has spent the points and said yes. May change what grows.</summary>
        public static readonly Hook<Action<LevelUpAccept>> LevelUpAccepted = new Hook<Action<LevelUpAccept>>("Progression.LevelUpAccepted");

        /// <summary>Levels and points have changed and everything reads them again.</summary>
        public static readonly Hook<Action<LevelUp>> LeveledUp = new Hook<Action<LevelUp>>("Progression.LeveledUp");

        /// <summary>Experience was earned and is about to be shown.</summary>
        public static readonly Hook<Action<XpGained>> XpGained = new Hook<Action<XpGained>>("Progression.XpGained");

        // -- The way it decides them ----------------------------------------

        /// <summary>Experience needed for a level.</summary>
        public static readonly Hook<Action<XpNeeded>> ModifyXpNeeded = new Hook<Action<XpNeeded>>("Progression.ModifyXpNeeded");

        /// <summary>Points a level grants, by what grows it.</summary>
        public static readonly Hook<Action<LevelPoints>> ModifyLevelPoints = new Hook<Action<LevelPoints>>("Progression.ModifyLevelPoints");

        /// <summary>An amount of experience, after kill scaling and the cap.</summary>
        public static readonly Hook<Action<XpGain>> ModifyXp = new Hook<Action<XpGain>>("Progression.ModifyXp");
    }
}
