/*
 * Helpers for a side file read into a dictionary that holds keys from several owners. They read
 * its format number, merge this code's keys in while keeping everyone else's, and check for keys
 * that belong to others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnderRailWorks.Internal
{
    internal static class SideFile
    {
        // The file's "format" number, 1 when it has none or it isn't a number.
        internal static double FormatOf(Dictionary<string, object> root)
        {
            // A null root, a missing key and a null value all give 1. A value Convert can't turn
            // into a number, such as a word, throws and also gives 1.
            if (root == null || !root.TryGetValue("format", out var format) || format == null) return 1d;
            try { return Convert.ToDouble(format, CultureInfo.InvariantCulture); }
            catch { return 1d; }
        }

        // What was read, with our own keys replaced by the values we have (nulls left out) and the higher format of the two.
        internal static Dictionary<string, object> Merge(Dictionary<string, object> read, IDictionary<string, object> own, IEnumerable<string> ownKeys, double format)
        {
            var merged = read == null ? new Dictionary<string, object>(StringComparer.Ordinal) : new Dictionary<string, object>(read, StringComparer.Ordinal);
            // All own keys are removed first, so one whose value is now null is dropped rather
            // than kept from the file. For example, read {a:1, x:5}, own {a:2, b:null} and keys a
            // and b give {x:5, a:2} plus format.
            foreach (var key in ownKeys) merged.Remove(key);
            foreach (var pair in own)
                if (pair.Value != null) merged[pair.Key] = pair.Value;
            // The higher format wins, so a merge never lowers a number that a newer writer set.
            merged["format"] = Math.Max(FormatOf(read), format);
            return merged;
        }

        // Whether the file holds keys that aren't ours (nor "format").
        internal static bool HasOthers(Dictionary<string, object> read, IEnumerable<string> ownKeys)
        {
            if (read == null) return false;
            // Keys compare case-sensitively, as they do in Merge.
            var own = new HashSet<string>(ownKeys, StringComparer.Ordinal) { "format" };
            return read.Keys.Any(k => !own.Contains(k));
        }
    }
}
