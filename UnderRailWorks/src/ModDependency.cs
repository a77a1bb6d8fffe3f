/*
 * One entry of mod.json's requires, optional or incompatible lists: a mod id, with an optional
 * lowest version written "id>=1.2" or "id@1.2".
 */
using System;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A mod another one names, and the lowest version of it that counts (none: any).</summary>
    public sealed class ModDependency
    {
        public string Id { get; internal set; }
        public Version Min { get; internal set; }
        /// <summary>The lowest version as written, pre-release part included.</summary>
        public string MinText { get; internal set; }

        /// <summary>"id", "id>=1.2" or "id@1.2"; a FormatException says what's wrong with anything else.</summary>
        internal static ModDependency Parse(string text)
        {
            string s = (text ?? string.Empty).Trim();
            int cut = s.IndexOfAny(new[] { '>', '@' });
            var d = new ModDependency { Id = (cut < 0 ? s : s.Substring(0, cut)).Trim() };
            if (!ModIds.Valid(d.Id)) throw new FormatException("\"" + text + "\" isn't a mod id (like \"some-mod\", \"some-mod>=1.2\" or \"some-mod@1.2\")");
            if (cut < 0) return d;
            string rest = s.Substring(cut + 1);
            if (s[cut] == '>')
            {
                if (!rest.StartsWith("=")) throw new FormatException("\"" + text + "\": a version is written id>=1.2 or id@1.2");
                rest = rest.Substring(1);
            }
            d.MinText = rest.Trim();
            d.Min = ModInfo.ParseVersion(d.MinText);
            if (d.Min == null) throw new FormatException("\"" + text + "\": \"" + d.MinText + "\" isn't a version (like 1.2.0)");
            return d;
        }

        /// <summary>"id" or "id 1.2+".</summary>
        public override string ToString()
        {
            return Id + (Min != null ? " " + MinText + "+" : string.Empty);
        }
    }
}
