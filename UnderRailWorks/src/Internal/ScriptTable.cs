/*
 * Keeps the mods' named scripts in a stack of owners per name, and mirrors the winning one into
 * the game's own script dictionary once the game has filled it. A Harmony postfix on ea5.c
 * installs them after the first fill. GameTable installs them on demand when the static flag shows
 * the fill already ran. Every change, whether an Add, a forgotten mod or that install, ends in
 * Apply. Apply puts the top entry's delegate in, restores a game script it had displaced, or drops
 * a stale mod delegate, all under Gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
	/// <summary>
	/// Named scripts the mods add, in the table the game runs them out of.
	/// </summary>
	internal static class ScriptTable
	{
		/// <summary>
		/// Serialises Add, Forget and the install, so Added, GameOwn and the game's table change
		/// together.
		/// </summary>
		private static readonly object Gate = new object();

		// The names here are strings, compared ordinally.
		private static readonly OwnedStack<Entry> Added = Stacks.Make<Entry>("named script",
			StringComparer.Ordinal);

		// `c` is the method that fills the game's named-script table, the first time the game asks
		// for one of them. The flag that says the fill has run is the type's one static bool field,
		// found by its type rather than by a name the next rebuild would rename.
		private static readonly FieldInfo FilledFlag = typeof(ea5).GetFields(
			BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
			.Single(f => f.FieldType == typeof(bool));

		internal static void Install(Harmony harmony)
		{
			// Looked up as the parameterless static method; when it isn't there, Install throws
			// instead of leaving the mods' scripts out without a word.
			MethodInfo fill = typeof(ea5).GetMethod("c",
				BindingFlags.Static | BindingFlags.NonPublic,
				null, Type.EmptyTypes, null);
			if (fill == null)
				throw new MissingMethodException("ea5.c(): the named-script table's fill");
			harmony.Patch(fill, postfix: new HarmonyMethod(typeof(ScriptTable).GetMethod("Filled",
				BindingFlags.Static | BindingFlags.NonPublic)));
		}

		/// <summary>
		/// Runs after the game has filled its table with its own scripts: every name a mod
		/// registered is put into the dictionary after them, and a mod's script takes over a game
		/// script of the same name (the game's comes back when the mod is off).
		/// </summary>
		private static void Filled()
		{
			// The unlocked checks skip the lock on every later fill. With nothing registered,
			// installed stays false, and the first Add installs through GameTable instead.
			if (installed || Added.Count == 0)
				return;
			lock (Gate)
			{
				// Checked again under the lock, since GameTable, reached from Add or Forget, may
				// have installed in the meantime.
				if (installed)
					return;
				installed = true;
				try
				{
					var table = ea5.b();
					foreach (string name in Added.Keys)
						Apply(table, name);
				}
				catch (Exception ex)
				{
					// A failure is logged, not thrown, so the game keeps the table it filled;
					// installed is already true, so the install isn't tried again.
					Log.Warn("scripts: adding the mods' named scripts: " + ex.Message);
				}
			}
		}

		// Whether the mods' scripts have been put into the game's table.
		private static bool installed;

		/// <summary>
		/// The game's table, with the name -> script map a mod added filled in once the game has built
		/// its own scripts (which it does on first use, by which time the mods are loaded). Null while
		/// it isn't there yet.
		/// </summary>
		private static Dictionary<string, af7> GameTable
		{
			get
			{
				// Catches a fill that ran before any mod registered, when the postfix returned
				// without installing.
				if (!installed && (bool) FilledFlag.GetValue(null))
				{
					installed = true;
					var table = ea5.b();
					foreach (string name in Added.Keys)
						Apply(table, name);
				}
				// Null until installed: Add and Forget then only change Added, and the install
				// applies everything later.
				return installed ? ea5.b() : null;
			}
		}

		private sealed class Entry
		{
			public string Mod;
			public string Name;
			public Action<ScriptCall> Run;
			public af7 Delegate;
			public void Invoke(c5x initiator, c5x target, Dictionary<string, object> args)
			{
				// Null args become an empty dictionary, so the readers on ScriptCall never meet a
				// null Args.
				var call = new ScriptCall
				{
					Name = Name,
					Initiator = Character.Of(initiator),
					Target = Character.Of(target),
					Args = args ?? new Dictionary<string, object>()
				};
				// Run in the mod's scope, with its errors reported against it.
				string before = ModScope.Current;
				// The previous scope comes back in finally, and an exception is reported against
				// the mod instead of reaching the game.
				ModScope.Current = Mod;
				try { Run(call); }
				catch (Exception ex) { ModErrors.Report(Mod, "script " + Name, ex, true); }
				finally { ModScope.Current = before; }
			}
		}

		/// <summary>
		/// What the game had under a name a game-named mod script has taken over, put back when that
		/// mod's script is gone.
		/// </summary>
		private static readonly Dictionary<string, af7> GameOwn =
			new Dictionary<string, af7>(StringComparer.Ordinal);

		/// <summary>
		/// Every mod delegate is built from an Entry's Invoke, so a Target that is an Entry marks
		/// the delegate as a mod's.
		/// </summary>
		private static bool Ours(af7 d)
		{
			return d != null && d.Target is Entry;
		}

		
		/// <summary>
		/// Makes the table match Added for one name. The game has heal and mod A adds heal: the
		/// game's is saved in GameOwn and A's goes in. Then B adds heal: A's is a mod's, so GameOwn
		/// keeps the game's and B's goes in. Once no mod holds heal, the game's goes back.
		/// </summary>
		private static void Apply(Dictionary<string, af7> table, string name)
		{
			Entry entry;
			af7 current;
			table.TryGetValue(name, out current);
			if (Added.TryGet(name, out entry))
			{
				// That delegate is already in place, so nothing changes.
				if (current == entry.Delegate)
					return;
				// Only the first delegate that isn't a mod's is saved, so a later mod never
				// overwrites the game's original in GameOwn.
				if (current != null && !Ours(current) && !GameOwn.ContainsKey(name))
				{
					GameOwn[name] = current;
					Log.Write("scripts: " + entry.Mod + "'s " + name +
						" replaces the game's script of that name (the game's comes back when " + entry.Mod + " is switched off)");
				}
				table[name] = entry.Delegate;
				return;
			}
			af7 own;
			// With no mod entry left, a saved game script is restored; otherwise a leftover mod
			// delegate is removed, so the name is absent as it was before any mod took it.
			if (GameOwn.TryGetValue(name, out own))
			{
				table[name] = own;
				GameOwn.Remove(name);
				Log.Write("scripts: the game's " + name + " is used again");
			}
			else if (Ours(current))
				table.Remove(name);
		}

		#region Adding and removing

		// Which names each mod added, what it replaced, and what each replacement is now: every
		// name one mod holds goes back to the next one that took it when it's switched off.

		internal static void Add(string mod, string name, Action<ScriptCall> run)
		{
			// Checked before the lock and before anything is stored, so a bad call leaves the
			// tables as they were.
			if (string.IsNullOrWhiteSpace(name))
				throw new ArgumentException("a named script needs a name");
			if (run == null)
				throw new ArgumentNullException("run");
			var e = new Entry { Mod = mod, Name = name, Run = run };
			// Built once per entry, so Apply can compare it by identity and Ours can recognise it.
			e.Delegate = new af7(e.Invoke);
			lock (Gate)
			{
				Added.Set(mod, name, e);
				var table = GameTable;
				if (table != null)
					Apply(table, name);
			}
		}

		internal static void Forget(string mod)
		{
			lock (Gate)
			{
				// Only names whose holder changed are applied again; each falls to whatever Added
				// now holds for it, or back to the game's.
				var forgot = Added.Forget(mod);
				var table = GameTable;
				if (table != null)
					foreach (OwnedStack<Entry>.Change c in forgot)
						Apply(table, c.Key);
			}
		}

		#endregion

		#region Querying and running

		// The scripts mods add are reachable through the same object the game's own are, for as long
		// as the game is in one: a content pack names a script its quest or item ships with, and a
		// tool can offer one by name.

		private static bool GameReady
		{
			// True when bpo.GetService<ei2>() returns something; until then, lookups use Added
			// alone.
			get { return bpo.GetService<ei2>() != null; }
		}

		/// <summary>
		/// Whether there is a script of that name, from the run the game is in or one a mod has
		/// registered. False rather than anything throwing for the name not being there.
		/// </summary>
		internal static bool Exists(string name)
		{
			if (string.IsNullOrEmpty(name))
				return false;
			if (!GameReady)
				return Added.Contains(name);
			// Once ready, the answer comes from ea5.b(name) alone, not from Added.
			return ea5.b(name) != null;
		}

		/// <summary>
		/// Who registered a script (through <see cref="Scripts.Add"/>), or null when there is none or
		/// the game's own is the one of that name.
		/// </summary>
		internal static string Owner(string name)
		{
			return string.IsNullOrEmpty(name) ? null : Added.OwnerOf(name);
		}

		/// <summary>
		/// Every name there is a script of, the game's and the mods', in order.
		/// </summary>
		internal static IList<string> Names()
		{
			// Names are collected ordinally, so Heal and heal both appear; sorting them ignoring
			// case then puts the two side by side.
			var all = new HashSet<string>(StringComparer.Ordinal);
			if (GameReady)
				foreach (string n in ea5.b().Keys)
					all.Add(n);
			foreach (string n in Added.Keys)
				all.Add(n);
			return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(all,
				k => k, StringComparer.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Runs a script the way the game's own does, for tools that let the player poke at one next
		/// to the rest -- a mod's included. False only when there is none of that name.
		/// </summary>
		internal static bool Run(string name, Character initiator, Character target,
			IDictionary<string, object> args)
		{
			if (string.IsNullOrEmpty(name))
				return false;
			// Without the game's table yet, only the mods' own scripts can be found.
			af7 run;
			// Once ready, the lookup goes through ea5.b(name), as in Exists.
			if (GameReady)
				run = ea5.b(name);
			else
			{
				Entry entry;
				run = Added.TryGet(name, out entry) ? entry.Delegate : null;
			}
			if (run == null)
				return false;
			// A Character whose Entity isn't a c5x passes null; args is copied, so a script that
			// edits its parameters leaves the caller's dictionary untouched.
			run(initiator == null ? null : initiator.Entity as c5x,
				target == null ? null : target.Entity as c5x,
				args == null ? new Dictionary<string, object>() : new Dictionary<string, object>(args));
			return true;
		}

		#endregion
	}
}
