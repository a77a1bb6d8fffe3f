/*
 * Holds one OnScreen flag that only this library can set.
 */
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Whether the new-game choices are on screen.
    /// </summary>
    public sealed class NewGameChoices
    {
        internal NewGameChoices() { }
        public bool OnScreen { get; internal set; }
    }
}
