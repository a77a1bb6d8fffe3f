/*
 * Keeps four case-insensitive name tables (conditions, effects, trigger events and sections) that
 * pack JSON resolves names against, plus an owners map recording which mod added each name. Every
 * add goes through Claim, which enforces the "<mod id>.<name>" prefix, refuses built-in names,
 * logs replacements and writes the owners map and the table together under one lock. The static
 * constructor first registers the Owner hook with ModScope, then adds the built-ins. When a mod is
 * removed, that hook deletes every entry the owners map credits to it. ParseCondition and
 * ParseEffects accept JSON text or an already-parsed object and run inside Parsing with the
 * document's location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	// Content packs: the vocabulary a pack's JSON can use - conditions, effects, trigger events and sections.
	// The Works' built-ins are added at start-up. A mod adds its own under "<its own id>.<name>" and can never
	// shadow a built-in: such an add is refused and returns false. When a mod is removed, everything it added goes too.
	public static partial class ContentPack
	{
		internal static readonly Dictionary<string, Func<PackArgs, Func<bool>>> Conditions =
			new Dictionary<string, Func<PackArgs, Func<bool>>>(StringComparer.OrdinalIgnoreCase);
		internal static readonly Dictionary<string, Func<PackArgs, Action>> Effects =
			new Dictionary<string, Func<PackArgs, Action>>(StringComparer.OrdinalIgnoreCase);
		internal static readonly Dictionary<string, Action<PackTrigger>> Triggers =
			new Dictionary<string, Action<PackTrigger>>(StringComparer.OrdinalIgnoreCase);
		internal static readonly Dictionary<string, Action<PackSection>> Sections =
			new Dictionary<string, Action<PackSection>>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Keys are "kind:key", for example "effect:mymod.heal" mapping to "mymod"; RemoveOwner
		/// splits on the first colon to find which table to clean.
		/// </summary>
		private static readonly Dictionary<string, string> owners =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // "kind:key" -> the mod that added it
		private const string Works = "UnderRailWorks";

		static ContentPack()
		{
			lock (ModScope.Hooks) ModScope.Hooks.Add(new Owner());
			ContentPacks.AddBuiltIns();
		}

		/// <summary>
		/// Throws on an empty key or a missing prefix, and returns false when the name is built-in.
		/// For mod "foo", "foo.bar" passes, while "foo." and "bar" throw; the Works itself skips
		/// the prefix rule.
		/// </summary>
		private static bool Claim<T>(string mod, string kind, string key, Dictionary<string, T> table, T value,
			bool builtInList)
		{
			if (string.IsNullOrEmpty(key))
				throw new ArgumentException("a content pack " + kind + " needs a key");
			// A mod's additions are named "<its own id>.<name>": no other mod can use its prefix
			if (mod != Works && (!key.StartsWith(mod + ".", StringComparison.OrdinalIgnoreCase) || key.Length == mod.Length + 1))
				throw new ArgumentException("a content pack " + kind + " a mod adds is named \"<mod id>.<name>\" (\"" + mod + "." + key + "\", not \"" + key
					+ "\"): Works' own names and other mods' can't meet it");
			lock (owners)
			{
				string owner;
				owners.TryGetValue(kind + ":" + key, out owner);
				// builtInList marks a key that is in a built-in main list. The owner test also
				// blocks other mods from names the Works added itself, but lets the Works add them
				// again.
				if (builtInList || (owner == Works && mod != Works)) // the Works' built-ins are its OWN - no other mod renames one
				{
					Log.Write("content: " + mod + ": \"" + key + "\" is a built-in " + kind + ": not added (name it after the mod)");
					return false;
				}
				// A different mod taking over a name is logged but still allowed; a mod re-adding
				// its own name silently overwrites it.
				if (owner != null && !owner.Equals(mod, StringComparison.OrdinalIgnoreCase))
					Log.Write("content: " + mod + " replaces the " + kind + " " + key + " " + owner + " added");
				// Both maps change under the owners lock, so RemoveOwner and Known never see an
				// entry in one map that is missing from the other.
				owners[kind + ":" + key] = mod;
				table[key] = value;
			}
			// Logged after the lock is released; a refused add has already returned, so only
			// successful mod adds reach this line.
			if (mod != Works) Log.Write("content: " + mod + " adds the " + kind + " " + key);
			return true;
		}

		public static void AddCondition(WorksMod mod, string key, Func<PackArgs, Func<bool>> make)
		{
			if (mod == null || make == null) throw new ArgumentNullException(mod == null ? "mod" : "make");
			// The built-in check compares the key with ContentPacks.CondMains, ignoring case.
			// Claim's bool result is dropped, so a refused add shows only in the log.
			Claim(mod.Id, "condition", key, Conditions, make, Array.Exists(ContentPacks.CondMains,
				k => k.Equals(key, StringComparison.OrdinalIgnoreCase)));
		}

		public static void AddEffect(WorksMod mod, string key, Func<PackArgs, Action> make)
		{
			if (mod == null || make == null) throw new ArgumentNullException(mod == null ? "mod" : "make");
			// The same as AddCondition, checked against EffectMains.
			Claim(mod.Id, "effect", key, Effects, make, Array.Exists(ContentPacks.EffectMains,
				k => k.Equals(key, StringComparison.OrdinalIgnoreCase)));
		}

		// A mod's own EVENTS: a pack keyed "on": "<its own id>.<id>" runs when the mod fires it.
		// start: subscribe (remember the trigger - its Args, its Fire).
		public static void AddTrigger(WorksMod mod, string key, Action<PackTrigger> start)
		{
			if (mod == null || start == null) throw new ArgumentNullException(mod == null ? "mod" : "start");
			// Passes false for the built-in list, so only the owners check protects trigger events
			// the Works added through the internal overload.
			Claim(mod.Id, "trigger event", key, Triggers, start, false);
		}

		// A mod's own SECTIONS: the same contract as the built-ins.
		public static void AddSection(WorksMod mod, string key, Action<PackSection> load)
		{
			if (mod == null || load == null) throw new ArgumentNullException(mod == null ? "mod" : "load");
			Claim(mod.Id, "section", key, Sections, load, false);
		}

		// For the Works' own sections and trigger events: claimed like a mod's, under the Works' name
		internal static void AddSection(string key, Action<PackSection> load)
		{ Claim(Works, "section", key, Sections, load, false); }

		/// <summary>
		/// The Works' own overloads skip the prefix rule and the null checks.
		/// </summary>
		internal static void AddTrigger(string key, Action<PackTrigger> start)
		{ Claim(Works, "trigger event", key, Triggers, start, false); }

		// The keys a table holds, comma-separated
		internal static string Known<T>(Dictionary<string, T> table)
		{
			// Takes the owners lock because all table writes happen under it.
			lock (owners) return string.Join(", ", table.Keys.ToArray());
		}

		// The PARSERS a pack's own documents load through - a wrong doc is a PARSE error
		public static Condition ParseCondition(object json, string where)
		{
			// A string is parsed as JSON text first; any other object is treated as already
			// parsed.
			return Parsing(where, () => ContentPacks.Cond(json is string ? Json.Parse((string)json) : json));
		}

		public static Outcome[] ParseEffects(object json, string where)
		{
			return Parsing(where, () =>
			{
				object o = json is string ? Json.Parse((string)json) : json;
				// JSON null gives no outcomes, one object gives one, and a list must hold only
				// objects, or a FormatException is thrown.
				if (o == null) return new Outcome[0];
				Dictionary<string, object> d = o as Dictionary<string, object>;
				if (d != null) return new[] { ContentPacks.Effect(d) };
				List<object> l = o as List<object>;
				if (l == null) throw new FormatException("effects must be a list [ { ... } ] or one object { ... }");
				return l.Select(x =>
				{
					Dictionary<string, object> e = x as Dictionary<string, object>;
					if (e == null) throw new FormatException("an effect must be an object { ... }");
					return ContentPacks.Effect(e);
				}).ToArray();
			});
		}

		private sealed class Owner : IModOwned
		{
			public void RemoveOwner(string mod)
			{
				// ToList copies the matching entries first, so removing from owners does not break
				// the enumeration.
				lock (owners)
					foreach (KeyValuePair<string, string> o in owners.Where(o => string.Equals(o.Value, mod, StringComparison.OrdinalIgnoreCase)).ToList())
					{
						owners.Remove(o.Key);
						int i = o.Key.IndexOf(':');
						string kind = o.Key.Substring(0, i), key = o.Key.Substring(i + 1);
						// Any kind that is not condition, effect or trigger event falls through to
						// Sections.
						if (kind == "condition") Conditions.Remove(key);
						else if (kind == "effect") Effects.Remove(key);
						else if (kind == "trigger event") Triggers.Remove(key);
						else Sections.Remove(key);
					}
			}
		}
	}

	// What a mod's adapter sees of the event that fires it: its pack's args, who, and Fire -
	// which runs the pack
	public sealed class PackTrigger
	{
		internal PackTrigger(WorksMod mod, string id, string on, PackArgs args, Action fire)
		{ Mod = mod; Id = id; On = on; Args = args; this.fire = fire; }

		public WorksMod Mod { get; private set; }
		public string Id { get; private set; }

		// The triggering event a pack's "on" names
		public string On { get; private set; }

		public PackArgs Args { get; private set; }
		private readonly Action fire;

		// True when the args don't name the key, or name it with this value
		public bool Matches(string key, string value)
		{
			// Text is given a null default, so an absent key matches anything. With args
			// {"map":"X"}, Matches("map","x") is true, Matches("map","Y") is false, and
			// Matches("npc", anything) is true.
			string want = Args.Text(key, null);
			return want == null || string.Equals(want, value, StringComparison.OrdinalIgnoreCase);
		}

		// Runs the pack
		public void Fire() { fire(); }
	}

	// A mod's SECTION handle: the section's value and where it sits
	public sealed class PackSection
	{
		internal PackSection(WorksMod mod, string key, object value, string where)
		{ Mod = mod; Key = key; Value = value; Where = where; }

		public WorksMod Mod { get; private set; }
		public string Key { get; private set; }
		public object Value { get; private set; }
		public string Where { get; private set; }
		/// <summary>
		/// Each and EachNamed add the count that ContentPacks returns, so the total builds up
		/// across several calls.
		/// </summary>
		public int Entries { get; set; }

		// Over every { object } in the section's list, one at a time
		public void Each(string what, Action<PackArgs> load)
		{
			// Each dictionary is wrapped in its own PackArgs before the mod's load callback sees
			// it.
			Entries += ContentPacks.Each(Value, Where, what, d => load(new PackArgs(d)));
		}

		// Over the shape {name: {object}}
		public void EachNamed(string what, Action<string, PackArgs> load)
		{
			// The same as Each, but each load call also gets the entry's name.
			Entries += ContentPacks.EachNamed(Value, Where, what, (n, d) => load(n, new PackArgs(d)));
		}
	}
}
