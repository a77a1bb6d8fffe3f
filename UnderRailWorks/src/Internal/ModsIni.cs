/*
 * Tidies mod order lists. KeepPlaces merges a new id list with an old one so that dropped ids keep
 * their old neighbours. Forget strips the lines of mods no longer present and shrinks any @order
 * line. Id comparisons ignore case, except the membership checks in Forget, which use the comparer
 * of the set passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal
{
	internal static class ModsIni
	{
		/// <summary>
		/// <para>The ids in <paramref name="ids"/>, with every id of <paramref name="old"/> that is
		/// missing from them put back after the nearest earlier old id that is present, or first
		/// when there is none, so the old places are kept.</para>
		/// </summary>
		public static List<string> KeepPlaces(IList<string> ids, IList<string> old)
		{
			if (ids == null) return null;
			var result = ids.ToList();
			if (old == null) return result;
			// Case-insensitive index into result, which grows as ids are inserted.
			Func<string, int> where = id => result.FindIndex(x => x.Equals(id, StringComparison.OrdinalIgnoreCase));
			for (var i = 0; i < old.Count; i++)
			{
				// Already in the list: its place stays.
				if (where(old[i]) >= 0) continue;
				// Missing: after the nearest earlier old id that is in the list, or first.
				var after = -1;
				// Every earlier old id is in result by now, so this stops at old[i-1]. Example:
				// ids [B, D] and old [A, B, C, D] give [A, B, C, D], with A put first and C put
				// after B.
				for (var j = i - 1; j >= 0 && after < 0; j--) after = where(old[j]);
				result.Insert(after + 1, old[i]);
			}
			return result;
		}

		/// <summary>
		/// <para>The lines without those that name an id not in <paramref name="present"/>; an
		/// <c>@order</c> line keeps only the ids that are present. <paramref name="forgotten"/>
		/// gets every id dropped, once each.</para>
		/// </summary>
		public static List<string> Forget(IList<string> lines, ISet<string> present, out List<string> forgotten)
		{
			var gone = new List<string>();
			forgotten = gone;
			var kept = new List<string>();
			Action<string> lost = id => { if (!gone.Any(f => f.Equals(id, StringComparison.OrdinalIgnoreCase))) gone.Add(id); };
			foreach (var line in lines)
			{
				var trimmed = line.Trim();
				var at = trimmed.IndexOf('=');
				// Blank lines, ';' comments and lines with no name before '=' pass through
				// untouched.
				if (trimmed.Length == 0 || trimmed[0] == ';' || at <= 0) { kept.Add(line); continue; }
				var key = trimmed.Substring(0, at).Trim();
				if (key.Equals("@order", StringComparison.OrdinalIgnoreCase))
				{
					var asked = trimmed.Substring(at + 1).Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
					var still = asked.Where(x => present.Contains(x)).ToList();
					foreach (var id in asked.Where(x => !present.Contains(x))) lost(id);
					// Nothing missing: the line is kept exactly as written, spacing included.
					if (still.Count == asked.Count) { kept.Add(line); continue; }
					// All gone → the line goes too, with its comment line; one still here keeps it.
					if (still.Count == 0)
					{
						if (kept.Count > 0 && kept[kept.Count - 1].TrimStart().StartsWith("; @order", StringComparison.Ordinal))
							kept.RemoveAt(kept.Count - 1);
						continue;
					}
					// Rewritten without spaces: "@order = a, b ,c" with b gone becomes
					// "@order=a,c".
					kept.Add("@order=" + string.Join(",", still.ToArray()));
					continue;
				}
				// `@`-names are the works' own and stay.
				if (key[0] == '@' || present.Contains(key)) { kept.Add(line); continue; }
				lost(key);
			}
			return kept;
		}
	}
}
