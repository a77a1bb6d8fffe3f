/*
 * Holds the updates found at launch, keyed by mod id. Available hands out a copy taken under the
 * same lock the background check writes with.
 */
using System.Collections.Generic;

namespace UnderRailWorks {
	/// <summary>The updates found at launch: a mod's id (or UnderRailWorks) to its new version and page.</summary>
	public static class Updates {
		public static IReadOnlyDictionary<string, KeyValuePair<string, string>> Available {
			get {
				lock (found) {
					return new Dictionary<string, KeyValuePair<string, string>>(found);
				}
			}
		}

		internal static readonly Dictionary<string, KeyValuePair<string, string>> found = new Dictionary<string, KeyValuePair<string, string>>();
	}
}
