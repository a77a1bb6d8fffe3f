/*
 * Event arguments for the creation hooks. Each has an internal constructor and internal setters,
 * so only this library builds and fills them, and handlers can only read them.
 */
namespace UnderRailWorks
{
    // ------------------------------------------------------------- creation

    /// <summary>
    /// About to write the character to a character file. <see cref="Path"/> is where it was told to go.
    /// </summary>
    public sealed class CharacterExport
    {
        internal CharacterExport() { }

        /// <summary>The file, as the player picked it.</summary>
        public string Path { get; internal set; }
    }

    /// <summary>A character-creation (or level-up) screen has been made; hold its <see cref="Screen"/>.</summary>
    public sealed class CreationOpened
    {
        /// <summary>
        /// Screen is the wrapper the hook got from CharacterCreation.Current.
        /// </summary>
        internal CreationOpened() { }
        /// <summary>The screen.</summary>
        public CharacterCreation Screen { get; internal set; }
    }

    /// <summary>A character file has been applied; <see cref="Name"/> is the character's, as it now is.</summary>
    public sealed class CharacterImport
    {
        internal CharacterImport() { }
        /// <summary>The character's name.</summary>
        public string Name { get; internal set; }
    }
}
