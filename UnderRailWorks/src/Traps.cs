/*
 * Event payloads for Traps.Spotted and Traps.DisarmAttempted. Internal constructors and setters
 * mean only the wrapper fills them, so mods read values taken when the event fired.
 */
using Microsoft.Xna.Framework;

namespace UnderRailWorks {
    public sealed class TrapSpotted {
        internal TrapSpotted() {
        }

        // who spotted it
        public Character Character { get; internal set; }

        public Vector3 Position { get; internal set; }

        /// <summary>
        /// Read once when the event is built, unlike Trap.DetectDifficulty, which reads the field
        /// again on each access.
        /// </summary>
        public int DetectDifficulty { get; internal set; }

        public int DisarmDifficulty { get; internal set; }

        public Trap Trap { get; internal set; }
    }

    public sealed class TrapDisarmResult {
        internal TrapDisarmResult() {
        }

        public Character Character { get; internal set; }

        public Trap Trap { get; internal set; }

        public Vector3 Position { get; internal set; }

        public int Skill { get; internal set; }

        public int Difficulty { get; internal set; }

        public DisarmOutcome Outcome { get; internal set; }
    }
}
