/*
 * The rules for mod ids and for the ids a mod gives its content, and the names built from them.
 * An id is letters, digits, '_' and '-', starting with a letter or digit; content ids follow the
 * same rule, and are qualified with the mod's id so that two mods' ids never meet.
 */
using System;

namespace UnderRailWorks.Internal
{
    internal static class ModIds
    {
        internal static bool IdChar(char c)
        {
            return c < 128 && (char.IsLetterOrDigit(c) || c == '_' || c == '-');
        }

        internal static bool Valid(string id)
        {
            if (string.IsNullOrEmpty(id) || !char.IsLetterOrDigit(id[0]) || id[0] >= 128) return false;
            foreach (char c in id) if (!IdChar(c)) return false;
            return true;
        }

        // null for an id a mod may have; otherwise why not
        internal static string Refused(string id)
        {
            if (string.IsNullOrEmpty(id)) return "no id";
            if (!Valid(id)) return "the id \"" + id + "\" isn't allowed: only letters, digits, '_' and '-', starting with a letter or digit";
            return null;
        }

        // the id, when it is one; otherwise throws naming the kind of content
        internal static string CheckContentId(string kind, string id)
        {
            if (id == null) throw new ArgumentNullException(kind + " id");
            if (!Valid(id)) throw new ArgumentException("the " + kind + " id \"" + id + "\" isn't allowed: only letters, digits, '_' and '-', starting with a letter or digit");
            return id;
        }

        internal static string Lower(string mod)
        {
            return (mod ?? string.Empty).ToLowerInvariant();
        }

        internal static string Qualified(string mod, string id)
        {
            return Lower(mod) + "." + id;
        }

        // "1.2.0-beta" gives "beta"; null without a pre-release part
        internal static string PreOf(string version)
        {
            if (version == null) return null;
            int dash = version.IndexOf('-');
            return dash < 0 || dash == version.Length - 1 ? null : version.Substring(dash + 1).Trim();
        }

        // the numbers first; a pre-release comes before the release of the same numbers
        internal static int Compare(Version a, string preA, Version b, string preB)
        {
            int numbers = a.CompareTo(b);
            return numbers != 0 ? numbers : ComparePre(preA, preB);
        }

        // pre-release parts of equal numbers: none (the release) comes last
        internal static int ComparePre(string preA, string preB)
        {
            if (string.IsNullOrEmpty(preA) || string.IsNullOrEmpty(preB))
                return string.IsNullOrEmpty(preA) ? (string.IsNullOrEmpty(preB) ? 0 : 1) : -1;
            return string.Compare(preA, preB, StringComparison.OrdinalIgnoreCase);
        }

        internal static string ItemCode(string mod, string id)
        {
            return "works." + Lower(mod) + "." + id.ToLowerInvariant();
        }

        // already in the form the item loader compares: backslashes, none at either end
        internal static string ItemPath(string mod, string id)
        {
            return "works\\" + Lower(mod) + "\\" + id;
        }

        internal static string SlotKey(string mod, string id)
        {
            return "slot." + Qualified(mod, id);
        }

        // "mod:" marks a mod's status among the game's (ModStatusStore finds them by it).
        internal static string StatusCode(string mod, string name)
        {
            return "mod:" + Qualified(mod, name);
        }

        // also the name of the type emitted for the feat
        internal static string FeatKey(string mod, string id)
        {
            return "WorksFeat_" + Lower(mod).Replace('-', '_') + "_" + id.Replace('-', '_');
        }

        internal static string PackName(string name, string mod)
        {
            return string.IsNullOrEmpty(mod) ? name : Qualified(mod, name);
        }

        // the global variable that records a once-only trigger as fired
        internal static string OnceRecord(string mod, string id)
        {
            return "works.once." + Lower(mod) + (id == null ? string.Empty : "." + id);
        }
    }
}
