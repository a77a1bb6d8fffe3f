/*
 * Plain data objects for the online session: a player, a lobby member, a lobby with its owner, a
 * failed step with its reason, and a message with its sender and bytes. Every setter is internal
 * and most constructors are too, so mods only read these values.
 */
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A player, seen by the game's online session.</summary>
    public sealed class OnlinePlayer
    {
        /// <summary>The account's id</summary>
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        /// <summary>The group they are in</summary>
        public string Lobby { get; internal set; }
        /// <summary>
        /// For example, the Name "player" with the Id "7" gives "player (7)".
        /// </summary>
        public override string ToString() { return Name + " (" + Id + ")"; }
    }

    public sealed class OnlineMember
    {
        internal OnlineMember() { }
        public OnlinePlayer Player { get; internal set; }
    }

    public sealed class OnlineLobby
    {
        internal OnlineLobby() { }
        public string Lobby { get; internal set; }
        public string Owner { get; internal set; }
    }

    public sealed class OnlineFailure
    {
        internal OnlineFailure() { }
        public string Step { get; internal set; }
        public string Reason { get; internal set; }
    }

    /// <summary>A message with its sender and data.</summary>
    public sealed class OnlineMessage
    {
        internal OnlineMessage() { }
        public string From { get; internal set; }
        /// <summary>
        /// Data is the raw message body, with no format applied here.
        /// </summary>
        public byte[] Data { get; internal set; }
    }
}
