/*
 * A named mod profile as read from Mods/profiles/<name>.ini: which mods it has on or off, and its
 * load order.
 */
using System.Collections.Generic;

namespace UnderRailWorks
{
    public sealed class ModProfile
    {
        internal ModProfile(string name, Dictionary<string, bool> switches, List<string> order)
        {
            Name = name;
            Switches = switches;
            Order = order;
        }

        public string Name { get; private set; }
        /// <summary>Mod id -> on (true) or off, ignoring case.</summary>
        public IDictionary<string, bool> Switches { get; private set; }
        /// <summary>The load order (@order); empty for the mods' own.</summary>
        public IList<string> Order { get; private set; }
    }
}
