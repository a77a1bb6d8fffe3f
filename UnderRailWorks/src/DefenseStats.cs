/*
 * Exposes four defense values of a character as read-only properties, each read afresh from the
 * wrapped object on every access.
 */
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A character's defense values.</summary>
    public sealed class DefenseStats
    {
        readonly nw d;
        internal DefenseStats(nw defense) { d = defense; }

        public int Dodge { get { return d.v(); } }
        public int Evasion { get { return d.z(); } }
        public int Fortitude { get { return d.ab(); } }
        public int Resolve { get { return d.ae(); } }
    }
}
