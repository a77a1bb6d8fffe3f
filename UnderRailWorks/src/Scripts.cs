/*
 * Hands a named script what it was called with, and forwards registration, lookup, listing and
 * running to ScriptTable. The table builds a ScriptCall for each run. ScriptCall reads its
 * parameters whatever their stored type, always in invariant culture, and gives the fallback for a
 * missing key or a null value. Scripts only checks the mod before passing its Id on as the owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnderRailWorks
{
	/// <summary>
	/// A named script, as the game gives it: initiator, target and dictionaries of parameters.
	/// </summary>
	public sealed class ScriptCall
	{
		/// <summary>
		/// Only the framework builds and fills a call; when the table builds one, Args is never
		/// null.
		/// </summary>
		internal ScriptCall() { }

		public string Name { get; internal set; }
		public Character Initiator { get; internal set; }
		public Character Target { get; internal set; }
		public IDictionary<string, object> Args { get; internal set; }

		/// <summary>
		/// The usual target/initiator fallback: a script that only does something "to someone" still
		/// has to work when it's aimed at itself.
		/// </summary>
		public Character Subject { get { return Target ?? Initiator; } }

		public bool Has(string key)
		{
			// A null key gives false instead of the exception a dictionary lookup would throw.
			return key != null && Args.ContainsKey(key);
		}

		/// <summary>
		/// A parameter as text, or <paramref name="fallback"/> when it isn't there.
		///
		/// <para>
		/// The same dictionary can hold numbers in one place and text in another, and a script that
		/// reads a number back with <c>(float)args[...]</c> dies on the string. These read whatever
		/// is there: the text as it is, without re-evaluating it.
		/// </para>
		///
		/// <para>
		/// <b>Invariant culture, not the player's</b>, so a value reads the same on a machine set to
		/// a decimal comma.
		/// </para>
		/// </summary>
		public string Text(string key, string fallback = null)
		{
			object v;
			// A key holding null counts as missing; 2.5 reads back as "2.5" on any machine.
			return key != null && Args.TryGetValue(key, out v) && v != null
				? Convert.ToString(v, CultureInfo.InvariantCulture) : fallback;
		}

		/// <summary>
		/// A numeric parameter: taken as a number when it is one, parsed out of the text when it is
		/// that, and <paramref name="fallback"/> when there is none.
		/// </summary>
		public double Number(string key, double fallback = 0)
		{
			object v;
			if (key == null || !Args.TryGetValue(key, out v) || v == null)
				return fallback;
			// Text, booleans and values that can't convert themselves go through their text: "3.5"
			// gives 3.5, while text that isn't a number, a boolean's "True" included, throws
			// FormatException instead of giving the fallback.
			if (v is bool || v is string || !(v is IConvertible))
				return double.Parse(Convert.ToString(v, CultureInfo.InvariantCulture),
					CultureInfo.InvariantCulture);
			// Other convertible values such as int or decimal convert directly; one that refuses,
			// such as a DateTime, is rethrown as FormatException naming the key, so callers catch
			// one exception type.
			try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
			catch (InvalidCastException) { throw new FormatException(key + " is not a number: " + v); }
		}

		public int Int(string key, int fallback = 0)
		{
			// The cast truncates toward zero: 2.9 gives 2 and -2.9 gives -2.
			return (int) Number(key, fallback);
		}

		/// <summary>
		/// A flag parameter, whether it arrives as a boolean or as text (<c>"true"</c> or <c>"1"</c>).
		/// </summary>
		public bool Bool(string key, bool fallback = false)
		{
			object v;
			if (key == null || !Args.TryGetValue(key, out v) || v == null)
				return fallback;
			if (v is bool)
				return (bool) v;
			// Any other value is true only as "1" or "true" in any case; "yes" or "0" is false,
			// not the fallback.
			var s = Convert.ToString(v, CultureInfo.InvariantCulture);
			return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// A parameter untouched, for the rare case where the type matters.
		/// </summary>
		public object Raw(string key)
		{
			object v;
			// A missing key and a stored null both give null; Has tells them apart.
			return key != null && Args.TryGetValue(key, out v) ? v : null;
		}
	}

	public static class Scripts
	{
		/// <summary>
		/// Registers a named script: a <c>Name</c> a mod's data can use the way the game's own uses
		/// theirs, so a content pack is data over one small library of C#.
		///
		/// <para>
		/// When the game has a script of that name too, the last one registered wins, and switching a
		/// mod off gives the name back to whatever had it before.
		/// </para>
		/// </summary>
		public static void Add(WorksMod mod, string name, Action<ScriptCall> run)
		{
			// The mod's Id is the owner key its script is stacked under.
			if (mod == null)
				throw new ArgumentNullException("mod");
			Internal.ScriptTable.Add(mod.Id, name, run);
		}

		/// <summary>
		/// Whether a named script of that name exists, from the run the game is in or one a mod has
		/// registered -- nothing throws for the name not being there.
		/// </summary>
		public static bool Exists(string name)
		{
			return Internal.ScriptTable.Exists(name);
		}

		/// <summary>
		/// The id of the mod a script registered by <see cref="Add"/> is showing under, or null when
		/// it's the game's own.
		/// </summary>
		public static string AddedBy(string name)
		{
			return Internal.ScriptTable.Owner(name);
		}

		/// <summary>
		/// Every name with a script, the game's and the mods'.
		/// </summary>
		public static IList<string> Names
		{
			// A new sorted list is built on every read.
			get { return Internal.ScriptTable.Names(); }
		}

		/// <summary>
		/// Runs a named script the way the game's own content does, for offering one by hand or
		/// running one the game has no entry point for. False only when there is no script of that
		/// name.
		/// </summary>
		public static bool Run(string name, Character initiator, Character target,
			IDictionary<string, object> args = null)
		{
			return Internal.ScriptTable.Run(name, initiator, target, args);
		}
	}
}
