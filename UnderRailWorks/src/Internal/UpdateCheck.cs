/*
 * Runs once at launch on a background thread. Start gathers the framework's own key and every
 * mod's update keys and passes them to Run. Run reads the cached answers, and only when they are
 * stale asks the sites again, GitHub once per repository and Nexus once per key, then rewrites the
 * cache. Either way it compares each cached version with what is installed and adds newer ones to
 * Updates.found. Run catches every exception and only logs it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace UnderRailWorks.Internal {
	/// <summary>
	/// At launch, asks GitHub releases and Nexus Mods (at the addresses UnderRailWorks.ini gives) for the newest version of UnderRailWorks and of each mod, by their updateKeys.
	/// The answers are kept for twelve hours (one hour after a failed check) in updates.json. Every mod that has a newer version is
	/// put in Updates.
	/// </summary>
	internal static class UpdateCheck {
		private const string WorksRepo = "GitHub:Elravo/UnderRailWorks";
		private static string WorksKey { get { return FixVersion.Dev ? WorksRepo + "+dev" : WorksRepo; } } // a development build is looked up under its own key
		private static string CachePath { get { return Path.Combine(ModLoader.ModsFolder, "updates.json"); } } // the last answers, and when they were asked for

		internal static void Start() {
			if (!FixSettings.UpdateChecks) {
				Log.Write("updates: not checked (UpdateChecks=0)");
				return;
			}
			// a mod manager checks for updates itself
			if (ModLoader.Managed) {
				Log.Write("updates: left to the mod manager (--mods-path)");
				return;
			}
			// UnderRailWorks itself, and every updateKey of every mod
			List<KeyValuePair<string, ModInfo>> wanted = new List<KeyValuePair<string, ModInfo>> { new KeyValuePair<string, ModInfo>(WorksKey, null) };
			foreach (ModInfo mod in ModLoader.Mods) {
				foreach (string key in mod.UpdateKeys) {
					wanted.Add(new KeyValuePair<string, ModInfo>(key, mod));
				}
			}
			Thread thread = new Thread(() => {
				Run(wanted);
			}) { IsBackground = true, Name = "UnderRailWorks update check" };
			thread.Start();
		}

		private static void Run(List<KeyValuePair<string, ModInfo>> wanted) {
			try {
				Dictionary<string, object> cached = ReadCache();
				// A missing or malformed field counts as not failed.
				bool failed = cached.ContainsKey("failed") && cached["failed"] is bool && (bool)cached["failed"]; // the last check failed: ask again sooner
				DateTime checked_at;
				// For example, a check made five hours ago is fresh after a success but stale
				// after a failure. A missing or unreadable time always makes the cache stale.
				bool recent = cached.ContainsKey("checked") && cached["checked"] is string &&
					DateTime.TryParse((string)cached["checked"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out checked_at) &&
					(DateTime.UtcNow - checked_at.ToUniversalTime()).TotalHours < (failed ? 1 : 12);
				// Non-string values are dropped. Keys answered before stay in the cache even when
				// no longer wanted, and new answers overwrite them.
				Dictionary<string, string> latest = cached.ContainsKey("latest") && cached["latest"] is Dictionary<string, object> ?
					((Dictionary<string, object>)cached["latest"]).Where(kv => kv.Value is string).ToDictionary(kv => kv.Key, kv => (string)kv.Value) :
					new Dictionary<string, string>();

				Dictionary<string, UpdateKey> places = new Dictionary<string, UpdateKey>(); // the updateKeys that could be read
				// Distinct means each key is parsed and warned about once. The warning names the
				// first mod that listed it.
				foreach (string key in wanted.Select(w => w.Key).Distinct()) {
					string why;
					UpdateKey parsed = UpdateKey.Parse(key, out why);
					if (parsed == null) {
						ModInfo owner = wanted.First(w => w.Key == key).Value;
						Log.Warn("updates: " + (owner == null ? "UnderRailWorks" : owner.Id) + ": updateKeys \"" + key + "\": " + why + " (not checked)");
					}
					else {
						places[key] = parsed;
					}
				}
				if (!recent) {
					bool anyFailed = false;
					// Repository names are grouped ignoring case, so keys that differ only in case
					// share one set of requests.
					foreach (IGrouping<string, UpdateKey> repos in places.Values.Where(k => k.GitHub).GroupBy(k => k.Repo, StringComparer.OrdinalIgnoreCase)) {
						// one repository's releases are read once for all of its keys
						List<object> all;
						try {
							// A failed repository marks the check as failed and skips only its own
							// keys. Their earlier cached versions stay.
							all = Releases(repos.Key, repos.ToList());
						}
						catch (Exception e) {
							anyFailed = true;
							Log.Warn("updates: GitHub:" + repos.Key + ": " + e.Message);
							continue;
						}
						foreach (UpdateKey key in repos) {
							List<string> versions = key.Versions(all);
							string highest;
							// UnderRailWorks' own releases are compared as its own versions; a development key only counts ones newer than this build
							if (key.Text == WorksRepo || key.Text == WorksRepo + "+dev") {
								WorksVersion works = WorksVersion.Newest(versions, key.Dev ? FixVersion.Parsed : WorksVersion.Parse("0.0.0"));
								// A null result leaves the previously cached version for this key
								// untouched.
								highest = works == null ? null : works.Short();
							}
							else {
								highest = UpdateKey.Highest(versions);
							}
							if (highest != null) {
								latest[key.Text] = highest;
							}
						}
					}
					foreach (UpdateKey key in places.Values.Where(k => k.Nexus)) {
						try {
							// Each Nexus key is asked separately, so one failure doesn't stop the
							// others.
							string version = AskNexus(key);
							if (version != null) {
								latest[key.Text] = version;
							}
						}
						catch (Exception e) {
							anyFailed = true;
							Log.Warn("updates: " + key.Text + ": " + e.Message);
						}
					}
					// The cache holds the time in round-trip form, whether anything failed, and
					// every known latest version.
					Dictionary<string, object> kept = new Dictionary<string, object> {
						{ "checked", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
						{ "failed", anyFailed },
						{ "latest", latest.ToDictionary(kv => kv.Key, kv => (object)kv.Value) }
					};
					try {
						// Written to a .tmp file first and then swapped in. Any write failure is
						// ignored, leaving the old cache, so a later launch asks again.
						string staged = CachePath + ".tmp";
						File.WriteAllText(staged, Json.Write(kept, true));
						FileRetry.Replace(staged, CachePath); // at once, and again where someone isn't done with the file
					}
					catch {
					}
					if (anyFailed) {
						Log.Write("updates: some checks failed: tried again at a start after an hour");
					}
				}

				// This runs on cached answers too, so updates are reported at every launch, not
				// only after a network check.
				foreach (KeyValuePair<string, ModInfo> want in wanted) {
					UpdateKey key;
					string version;
					if (!places.TryGetValue(want.Key, out key) || !latest.TryGetValue(want.Key, out version)) {
						continue; // not an updateKey that is looked at, or no answer yet
					}
					string modId, installed;
					if (want.Value == null) { // UnderRailWorks itself
						if (WorksVersion.Newest(new[] { version }, FixVersion.Parsed) == null) {
							continue;
						}
						modId = "UnderRailWorks";
						installed = FixVersion.Shown;
					}
					else {
						Version installedVersion = want.Value.Version;
						Version newer = UpdateKey.Number(version);
						// The number is compared first and then the prerelease part. An equal or
						// older version is skipped, and so is one that Number can't read.
						if (installedVersion == null || newer == null || ModIds.Compare(newer, ModIds.PreOf(version), installedVersion, want.Value.VersionPre) <= 0) {
							continue; // already up to date
						}
						modId = want.Value.Id;
						installed = want.Value.VersionText;
					}
					// Locked because Available copies found on other threads. When a mod has
					// several keys, the last one to report wins.
					lock (Updates.found) {
						Updates.found[modId] = new KeyValuePair<string, string>(version, key.Page);
					}
					Log.Write("updates: " + modId + " " + version + " is out (this is " + installed + "): " + key.Page);
				}
				if (!recent) {
					// Logged only after a network check. The count covers every update found so
					// far.
					Log.Write("updates: checked " + places.Count + " place(s), " + Updates.found.Count + " update(s)");
				}
			}
			catch (Exception e) {
				Log.Warn("updates: " + e.Message);
			}
		}

		private static Dictionary<string, object> ReadCache() {
			try {
				// A missing, unreadable or non-object file gives an empty dictionary, which Run
				// treats as stale with no versions known.
				if (File.Exists(CachePath)) {
					return Json.Parse(File.ReadAllText(CachePath)) as Dictionary<string, object> ?? new Dictionary<string, object>();
				}
			}
			catch {
			}
			return new Dictionary<string, object>();
		}

		/// <summary>Reads the repository's releases, a hundred a page and at most ten pages, until every key has a version among them.</summary>
		/// <returns>Every release read, in the order the site gave them.</returns>
		private static List<object> Releases(string repo, List<UpdateKey> keys) {
			List<object> all = new List<object>();
			for (int page = 1; page <= 10; page++) {
				List<object> got = Json.Parse(Http(FixSettings.UpdateGitHub.TrimEnd('/') + "/" + repo + "/releases?per_page=100&page=" + page)) as List<object>;
				// A non-array answer ends the loop, keeping the releases read so far.
				if (got == null) {
					break;
				}
				all.AddRange(got);
				// Versions is asked of every release read so far. For example, a first page of 100
				// releases that gives each key a version means only one request is made.
				if (got.Count < 100 || keys.All(k => k.Versions(all).Count > 0)) { // the last page (the site has at most a hundred per page), or a number for each of these places
					break;
				}
			}
			return all;
		}

		/// <summary>The mod's current version on Nexus Mods.</summary>
		/// <returns>The mod's version as the site says it, or null if the answer has none.</returns>
		private static string AskNexus(UpdateKey k) {
			// The mod id is written into the query text, and the game id is fixed.
			string query = "{\"query\":\"{ mod(modId: " + k.NexusId + ", gameId: 2933) { version } }\"}";
			Dictionary<string, object> answer = Json.Parse(Http(FixSettings.UpdateNexus, query)) as Dictionary<string, object>;
			Dictionary<string, object> data = answer != null && answer.ContainsKey("data") ? answer["data"] as Dictionary<string, object> : null;
			Dictionary<string, object> info = data != null && data.ContainsKey("mod") ? data["mod"] as Dictionary<string, object> : null;
			// Errors are logged only when no mod data came back.
			if (info == null && answer != null && answer.ContainsKey("errors")) {
				Log.Write("updates: " + k.Text + ": Nexus answered " + Json.Write(answer["errors"], false));
			}
			// A missing version, or one that isn't a string, gives null.
			return info != null && info.ContainsKey("version") ? info["version"] as string : null;
		}

		private static string Http(string url, string postJson = null) {
			// Sends a GET, or a POST when a JSON body is given, with a 15-second timeout. Network
			// and HTTP errors throw to the caller, which counts them as a failed check.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			request.UserAgent = "UnderRailWorks-update-check";
			request.Timeout = 15000;
			request.Accept = "application/json";
			if (postJson != null) {
				request.Method = "POST"; // the GraphQL query is posted
				request.ContentType = "application/json";
				byte[] body = Encoding.UTF8.GetBytes(postJson);
				using (Stream stream = request.GetRequestStream()) {
					stream.Write(body, 0, body.Length);
				}
			}
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
				return reader.ReadToEnd();
			}
		}
	}
}
