/*
 * Carries one trap-disarm attempt to handlers. The framework fills in who is trying, which trap,
 * where it is, their skill and whether they set it. Handlers may cancel the attempt or rewrite
 * Difficulty, the only property with a public setter.
 */
using Microsoft.Xna.Framework;

namespace UnderRailWorks
{
    /// <summary>
    /// An attempt to take a trap apart, in progress; cancellable, with the difficulty writable.
    /// </summary>
    public sealed class TrapDisarm : Cancellable
    {
        /// <summary>
        /// Internal, so only the framework builds one.
        /// </summary>
        internal TrapDisarm() { }
        /// <summary>the one doing the disarming</summary>
        public Character Character { get; internal set; }
        /// <summary>the trap being disarmed</summary>
        public Trap Trap { get; internal set; }
        /// <summary>where the trap is, in the world</summary>
        public Vector3 Position { get; internal set; }
        /// <summary>their skill at it</summary>
        public int Skill { get; internal set; }
        /// <summary>the difficulty the roll is taken against (writable)</summary>
        public int Difficulty { get; set; }
        /// <summary>true when the one trying is the one who set it</summary>
        public bool OwnTrap { get; internal set; }
    }
}
