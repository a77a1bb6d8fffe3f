/*
 * Event argument for items added to an inventory; internal constructor and setters leave handlers
 * read-only access.
 */
namespace UnderRailWorks
{
    /// <summary>A stack of items has been put in a character's inventory.</summary>
    public sealed class ItemAdd
    {
        internal ItemAdd() { }
        /// <summary>The stack as the character has it now.</summary>
        public Item Item { get; internal set; }
        /// <summary>The character it went in.</summary>
        public Character Character { get; internal set; }
    }
}
