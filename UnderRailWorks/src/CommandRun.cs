/*
 * CommandRun wraps a command's words with its name and the raw rest of the line. The words are
 * read-only through the indexer, Count and enumeration, and ToArray hands out a copy. The
 * constructor is internal, so only the framework builds runs.
 */
using System.Collections.Generic;

namespace UnderRailWorks
{
    // A command as typed: its name, the rest of the line, and its words.
    public sealed class CommandRun : IReadOnlyList<string>
    {
        private readonly string[] words;

        /// <summary>
        /// The array is stored as given, not copied.
        /// </summary>
        internal CommandRun(string name, string[] words, string line)
        {
            Name = name;
            this.words = words;
            Line = line;
        }

        // The command's first word, as typed.
        public string Name { get; private set; }

        // Everything after the name, spaces and all.
        public string Line { get; private set; }

        // The arguments the player gave, already separated.
        public int Count { get { return words.Length; } }

        /// <summary>
        /// An index outside the words throws, as the array does.
        /// </summary>
        public string this[int index] { get { return words[index]; } }

        /// <summary>A copy, so a command may rearrange or join its words without
        /// disturbing the run it answers to.</summary>
        public string[] ToArray() { return (string[])words.Clone(); }

        /// <summary>
        /// The cast gives the array's typed enumerator.
        /// </summary>
        public IEnumerator<string> GetEnumerator() { return ((IEnumerable<string>)words).GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return words.GetEnumerator(); }
    }
}
