/*
 * Builds, for one observer character and one target character, a snapshot of the figures used in
 * notice checks. It holds both entities and both GameData objects together with three numbers read
 * once at creation. Of returns null instead of a half-filled snapshot.
 */
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks.Internal {
    /// <summary>
    ///   One observer and one target: their entities and game data, the observer's
    ///   detection, the target's stealth and the observer's sight range
    /// </summary>
    internal sealed class NoticeSetup {
        /// <summary>
        /// Obs and O belong to the observer; Me and T belong to the target.
        /// </summary>
        internal c5x Obs, Me;
        internal efk O, T;
        internal int Detection, Stealth;
        internal double SightRange;

        /// <summary>
        ///   The observer's setup against the target, or <see langword="null"/> when
        ///   either is not a loaded character or they are the same one
        /// </summary>
        internal static NoticeSetup Of(Character observer, Character target) {
            // A character compared with itself gives no setup.
            if (observer == null || target == null || observer.Entity == target.Entity) {
                return null;
            }
            var obs = observer.Entity as c5x;
            var me = target.Entity as c5x;
            var o = observer.GameData;
            var t = target.GameData;
            // Both characters must have a c5x entity and game data.
            if (obs == null || me == null || o == null || t == null) { return null; }
            // Detection, Stealth and SightRange are copied when the setup is built and do not
            // follow later changes in the game.
            return new NoticeSetup {
                Obs = obs,
                Me = me,
                O = o,
                T = t,
                Detection = o.z(),
                Stealth = ((Stat<int>)t.bn().Get<a2n>()).g(),
                SightRange = o.ay(),
            };
        }
    }
}
