/*
 * Holds the outcome of Stealth.Notice and decides from it whether the target is noticed.
 */
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // What a detection check came to: the distance between the two, the observer's sight range and
    // the farthest distance the observer notices the target at.
    public sealed class Notice {
        internal Notice() {}
        ///Their distance.
        public double Distance { get; internal set; }
        /// The observer's sight range.
        public double SightRange { get; internal set; }
        /// True when the instant-detection check succeeded.
        public bool Instant { get; internal set; }
        ///The farthest distance the roll succeeds at; 0 for none.
        public double Within { get; internal set; }
        /// <summary>
        /// A distance of 7 with Within at 6.3 is not noticed. An instant result instead compares
        /// the distance with the sight range.
        /// </summary>
        public bool Noticing { get { return Instant ? Distance <= SightRange : Distance <= Within; } }
    }
}
