/*
 * Holds the outcome of checking one recipe: its identity, the conditions that fail, the amounts
 * needed and the shortfalls. CanCraft is true only when both are empty.
 */
using System.Collections.Generic;

namespace UnderRailWorks
{
    /// <summary>
    /// What crafting a recipe needs, and what the player lacks for it.
    /// </summary>
    public sealed class CraftPlan
    {
        /// <summary>
        /// The internal constructor and setters mean only the framework builds and fills a plan;
        /// callers just read it.
        /// </summary>
        internal CraftPlan() { }

        public string Name { get; internal set; }
        public string Category { get; internal set; }
        public bool FromMod { get; internal set; }

        /// <summary>Conditions that do not hold.</summary>
        public IList<string> Missing { get; internal set; }

        /// <summary>What the recipe needs.</summary>
        public IDictionary<string, int> Needs { get; internal set; }

        /// <summary>What the player is short of.</summary>
        public IDictionary<string, int> Lacks { get; internal set; }

        /// <summary>True when nothing is missing or lacking.</summary>
        public bool CanCraft { get { return Missing.Count == 0 && Lacks.Count == 0; } }
    }
}
