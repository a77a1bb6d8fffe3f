/*
 * Builds every OwnedStack the SDK keeps with the same ranking and logging, so entries set by
 * different mods are ordered alike everywhere.
 */
namespace UnderRailWorks.Internal {
    // One definition serves the whole SDK, so the order a point is taken with can't drift apart.
    internal static class Stacks {
        internal static OwnedStack<T> Make<T>(string what, System.Collections.Generic.IEqualityComparer<string> keys = null) {
            return new OwnedStack<T>(what, Rank, delegate(string line) { Log.Write(line); }, keys);
        }

        // The game and UnderRailWorks rank first, then each mod in load order; an unknown mod ranks last.
        internal static int Rank(string mod) {
            if (string.IsNullOrEmpty(mod) || mod == "UnderRailWorks") return int.MinValue;
            var info = ModLoader.Find(mod);
            // A mod at load index 3 ranks 3. A mod that isn't found, or has a negative index,
            // ranks int.MaxValue.
            return info == null || info.LoadIndex < 0 ? int.MaxValue : info.LoadIndex;
        }
    }
}
