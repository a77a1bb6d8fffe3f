/*
 * One of mod.json's updateKeys: where a mod is published. "GitHub:owner/repo" reads the
 * repository's releases (their tags are the versions; "+dev" after the repository counts
 * pre-releases too), "Nexus:1234" asks Nexus Mods for that mod's version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal
{
    internal sealed class UpdateKey
    {
        /// <summary>The key as the mod wrote it.</summary>
        internal string Text;
        internal bool GitHub, Nexus, Dev;
        /// <summary>owner/repo, for GitHub.</summary>
        internal string Repo;
        internal int NexusId;

        /// <summary>Where the player gets it.</summary>
        internal string Page => GitHub ? "https://github.com/" + Repo + "/releases" : "https://www.nexusmods.com/underrail/mods/" + NexusId;

        /// <summary>The key read, or null with why not.</summary>
        internal static UpdateKey Parse(string key, out string why)
        {
            why = null;
            int colon = key.IndexOf(':');
            string site = colon < 0 ? string.Empty : key.Substring(0, colon).Trim(), place = colon < 0 ? string.Empty : key.Substring(colon + 1).Trim();
            var k = new UpdateKey { Text = key };
            if (site.Equals("GitHub", StringComparison.OrdinalIgnoreCase))
            {
                k.GitHub = true;
                k.Dev = place.EndsWith("+dev", StringComparison.OrdinalIgnoreCase);
                k.Repo = k.Dev ? place.Substring(0, place.Length - 4) : place;
                string[] parts = k.Repo.Split('/');
                if (parts.Length == 2 && parts.All(p => p.Length > 0 && p.All(c => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.')))) return k;
                why = "not GitHub:owner/repository";
            }
            else if (site.Equals("Nexus", StringComparison.OrdinalIgnoreCase))
            {
                k.Nexus = true;
                if (int.TryParse(place, out k.NexusId) && k.NexusId > 0) return k;
                why = "not Nexus:<the mod's number on Nexus Mods>";
            }
            else why = "not GitHub:owner/repository or Nexus:<number>";
            return null;
        }

        /// <summary>The versions among GitHub releases (objects of the releases API) that this key counts: no drafts, and pre-releases only for +dev.</summary>
        internal List<string> Versions(List<object> releases)
        {
            var found = new List<string>();
            foreach (var r in releases.OfType<Dictionary<string, object>>())
            {
                object tag, draft, pre;
                if (!r.TryGetValue("tag_name", out tag) || !(tag is string)) continue;
                if (r.TryGetValue("draft", out draft) && draft is bool && (bool)draft) continue;
                if (!Dev && r.TryGetValue("prerelease", out pre) && pre is bool && (bool)pre) continue;
                string v = ((string)tag).Trim().TrimStart('v', 'V');
                if (Number(v) != null) found.Add(v);
            }
            return found;
        }

        /// <summary>The highest of the versions, or null.</summary>
        internal static string Highest(List<string> versions)
        {
            string best = null;
            foreach (string v in versions)
                if (best == null || ModIds.Compare(Number(v), ModIds.PreOf(v), Number(best), ModIds.PreOf(best)) > 0) best = v;
            return best;
        }

        /// <summary>The numbers of a version as a site writes it ("v1.2.0-beta" -> 1.2.0), or null.</summary>
        internal static Version Number(string version)
        {
            return ModInfo.ParseVersion(version);
        }
    }
}
