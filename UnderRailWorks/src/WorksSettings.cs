/*
 * Gives mods read access to raw setting values by key.
 */
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    public static class WorksSettings {
        public static string Get(string key) { return FixSettings.Raw(key); }
    }
}
