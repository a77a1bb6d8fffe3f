/*
 * A Works version as mod.json's "works" and the release tags write it: numbers joined by dots,
 * with an optional pre-release part after a dash ("0.0.1", "0.0.2-dev", "v0.1"). A pre-release
 * comes before the release of the same numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal
{
    internal sealed class WorksVersion
    {
        internal int[] Numbers;
        internal string Pre;

        // null when the text isn't a version
        internal static WorksVersion Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string s = text.Trim();
            if (s.StartsWith("v") || s.StartsWith("V")) s = s.Substring(1);
            int dash = s.IndexOf('-');
            string pre = dash < 0 ? null : s.Substring(dash + 1);
            if (pre != null && pre.Length == 0) return null;
            var parts = (dash < 0 ? s : s.Substring(0, dash)).Split('.');
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (parts[i].Length == 0 || !parts[i].All(char.IsDigit) || !int.TryParse(parts[i], out numbers[i])) return null;
            return new WorksVersion { Numbers = numbers, Pre = pre };
        }

        internal static int Compare(WorksVersion a, WorksVersion b)
        {
            for (int i = 0; i < Math.Max(a.Numbers.Length, b.Numbers.Length); i++)
            {
                int x = i < a.Numbers.Length ? a.Numbers[i] : 0, y = i < b.Numbers.Length ? b.Numbers[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return ModIds.ComparePre(a.Pre, b.Pre);
        }

        // null when have is at least want; otherwise why not
        internal static string TooOld(WorksVersion want, WorksVersion have)
        {
            if (want == null || have == null || Compare(have, want) >= 0) return null;
            return "needs UnderRailWorks " + want.Short() + " or newer (this is " + have.Short() + ")";
        }

        // the newest of the texts that are versions newer than floor, or null
        internal static WorksVersion Newest(IEnumerable<string> texts, WorksVersion floor)
        {
            WorksVersion best = null;
            foreach (var v in texts.Select(Parse).Where(v => v != null))
                if ((floor == null || Compare(v, floor) > 0) && (best == null || Compare(v, best) > 0)) best = v;
            return best;
        }

        internal string Short()
        {
            return string.Join(".", Numbers) + (Pre == null ? string.Empty : "-" + Pre);
        }

        public override string ToString()
        {
            return Short();
        }
    }
}
