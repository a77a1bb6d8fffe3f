/*
 * Keeps one settings object per mod id, made by For on first request and filled from a per-mod ini
 * file into two case-insensitive maps: player values and works notes. Reads only touch the maps.
 * Set, Remove and WorksSet change a map first and then rewrite the file through Write. ReadAgain
 * rebuilds the maps from disk. Storage failures are logged and leave the object usable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
	/// <summary>
	/// <para>A mod's own settings file, <c>config/&lt;mod id&gt;.ini</c>, read when it is first asked for.</para>
	/// <para>Names are looked up without regard to case. There is one object per mod, so everybody
	/// who asks for the same mod reads the very same values. A file that will not read is logged,
	/// never thrown.</para>
	/// </summary>
	public sealed class ModSettings
	{
		/// <summary>
		/// Cache behind For, keyed by mod id ignoring case, so "MyMod" and "mymod" share one object
		/// and one file.
		/// </summary>
		static readonly Dictionary<string, ModSettings> All = new Dictionary<string, ModSettings>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Player values by name; ReadAgain clears this map before parsing again, while the
		/// constructor starts from an empty one.
		/// </summary>
		readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Works notes, which WorksGet and WorksSet address with an "@" in front of the name;
		/// emptied on every Parse.
		/// </summary>
		readonly Dictionary<string, string> works = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Path is set before the try, so it is known even when creating or reading the file fails
		/// and the values stay empty. Defaults are written only when no file exists, never over
		/// one.
		/// </summary>
		ModSettings(string mod, string defaults)
		{
			Mod = mod;
			Path = FileOf(mod);
			try
			{
				if (!File.Exists(Path) && defaults != null)
				{
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
					File.WriteAllText(Path, ModIni.WithFormat(defaults));
				}
				if (File.Exists(Path))
					Parse(File.ReadAllLines(Path));
			} catch (Exception e) { Log.Warn("mods: " + mod + ": settings: " + e.Message); }
		}

		/// <summary>Which mod this is for.</summary>
		public string Mod { get; private set; }

		/// <summary>The file itself, under <c>config/</c>. Only <see cref="Set"/>, <see cref="Remove"/>
		/// and the works' own notes write to it.</summary>
		public string Path { get; private set; }

		/// <summary>Goes up every time the values change.</summary>
		public int Changes { get; private set; }

		/// <summary>The format number the file declares, as the parser reads it.</summary>
		internal int FormatVersion { get; private set; }

		/// <summary>
		/// Each invalid file-name character becomes '_', so id "a/b" maps to config/a_b.ini.
		/// </summary>
		internal static string FileOf(string mod)
		{
			var safe = new string(mod.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
			return WorksHome.File(System.IO.Path.Combine("config", safe + ".ini"));
		}

		/// <summary>
		/// Defaults only matter on first creation or when the file has vanished since; a rewrite
		/// goes through ReadAgain, so Changes moves.
		/// </summary>
		internal static ModSettings For(string mod, string defaults = null)
		{
			ModSettings it;
			if (!All.TryGetValue(mod, out it))
				All[mod] = it = new ModSettings(mod, defaults);
			else if (defaults != null && !File.Exists(it.Path))
			{
				// The file is gone since it was first read: write the defaults again.
				try
				{
					Directory.CreateDirectory(System.IO.Path.GetDirectoryName(it.Path));
					File.WriteAllText(it.Path, ModIni.WithFormat(defaults));
					it.ReadAgain();
				} catch (Exception e) { Log.Warn("mods: " + mod + ": settings: " + e.Message); }
			}
			return it;
		}

		/// <summary>Reads the file again; false when it is missing or can not be read.</summary>
		internal bool ReadAgain()
		{
			try
			{
				if (!File.Exists(Path)) return false;
				// The lines are read before values is cleared, so a failed read keeps the old
				// values.
				var lines = File.ReadAllLines(Path);
				values.Clear();
				Parse(lines);
				Changes++;
				return true;
			}
			catch (Exception e) { Log.Warn("mods: " + Mod + ": settings: " + e.Message); return false; }
		}

		/// <summary>Every settings object made so far, whoever it is for.</summary>
		internal static IEnumerable<ModSettings> Every { get { return All.Values.ToList(); } }

		void Parse(IEnumerable<string> lines)
		{
			works.Clear();
			FormatVersion = ModIni.Parse(lines, values, works);
		}

		/// <summary>What the works keep under this name in this file.</summary>
		internal string WorksGet(string key)
		{
			string v;
			return works.TryGetValue("@" + key, out v) ? v : null;
		}

		/// <summary>Records it and puts it into the file. Unlike <see cref="Set"/>, a name or value
		/// that cannot be read back is ignored instead of refused.</summary>
		internal void WorksSet(string key, string value)
		{
			if (ModIni.ValueProblem(value) != null || ModIni.KeyProblem(key) != null) return;
			// Invalid input has already returned silently; an equal value, compared ordinally so
			// case counts, writes nothing.
			if (string.Equals(WorksGet(key), value, StringComparison.Ordinal)) return;
			works["@" + key] = value;
			Write(lines => ModIni.Set(lines, "@" + key, value));
			// Deliberately not Changes++ : a works note is not one of the player's values.
		}

		/// <summary>The value in the file, or <c>null</c> when there is none.</summary>
		public string Get(string key)
		{
			string v;
			return values.TryGetValue(key, out v) ? v : null;
		}

		/// <summary>Every name the file holds.</summary>
		public IList<string> Keys { get { return values.Keys.ToList(); } }

		public bool Bool(string key, bool fallback)
		{
			return ParseBool(Get(key), fallback);
		}

		/// <summary>
		/// Trims and lowercases first: " ON " gives true, while "No" and null give the fallback.
		/// </summary>
		internal static bool ParseBool(string value, bool fallback)
		{
			var v = (value ?? string.Empty).Trim().ToLowerInvariant();
			if (v == "1" || v == "on" || v == "true") return true;
			if (v == "0" || v == "off" || v == "false") return false;
			return fallback;
		}

		internal static int ParseInt(string value, int fallback, int min, int max)
		{
			return ModIni.ParseInt(value, fallback, min, max);
		}

		/// <summary>A stored choice: the offered value it matches, ignoring case, in the offered spelling; anything else gives the fallback.</summary>
		public static string ParseChoice(string value, string[] values, string fallback)
		{
			return value == null || values == null ? fallback : values.FirstOrDefault(v => string.Equals(v, value.Trim(), StringComparison.OrdinalIgnoreCase)) ?? fallback;
		}

		/// <summary>A stored number with decimals, kept between min and max; anything that isn't one gives the fallback.</summary>
		public static double ParseDouble(string value, double fallback, double min, double max)
		{
			double v;
			return value != null && double.TryParse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
				? Math.Max(min, Math.Min(max, v)) : fallback;
		}

		/// <summary>A number, kept between <paramref name="min"/> and <paramref name="max"/>.</summary>
		public int Int(string key, int fallback, int min, int max)
		{
			return ParseInt(Get(key), fallback, min, max);
		}

		/// <summary>
		/// <para>Writes a value down. A name or value that the file could not give back is refused
		/// with an <see cref="ArgumentException"/>.</para>
		/// <para>A storage error is logged, never a crash.</para>
		/// </summary>
		public void Set(string key, string value)
		{
			// Both checks run before any change, so a refused call leaves the map and the file as
			// they were.
			var kp = ModIni.KeyProblem(key);
			if (kp != null) throw new ArgumentException(kp + ": \"" + key + "\"", "key");
			var vp = ModIni.ValueProblem(value);
			if (vp != null) throw new ArgumentException(vp + " (" + key + ")", "value");
			if (string.Equals(Get(key), value, StringComparison.Ordinal)) return;
			// The map and Changes move before the file is written, so after a failed write the new
			// value still reads back until the next ReadAgain.
			values[key] = value;
			Changes++;
			Write(lines => ModIni.Set(lines, key, value));
		}

		/// <summary>Takes the name back out of the file. Returns whether there was anything to take.</summary>
		public bool Remove(string key)
		{
			// A null or unknown name returns false without touching the file.
			if (key == null || !values.Remove(key)) return false;
			Changes++;
			// Drops every non-comment line whose text before the first '=' matches the name,
			// ignoring case and spaces: for "speed", "  Speed = 3" goes and "; speed=3" stays.
			Write(lines => lines.Where(l =>
			{
				var at = l.IndexOf('=');
				var word = l.TrimStart();
				return !(at > 0 && !word.StartsWith(";") && !word.StartsWith("#")
					&& string.Equals(l.Substring(0, at).Trim(), key, StringComparison.OrdinalIgnoreCase));
			}).ToList());
			return true;
		}

		void Write(Func<IEnumerable<string>, List<string>> change)
		{
			try
			{
				// The edit is applied to what is on disk now, not to the maps, so lines the maps
				// do not hold are kept.
				var current = File.Exists(Path) ? File.ReadAllLines(Path) : new string[0];
				var lines = change(current);
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
				// The full text, each line ended by "\n", goes to a .tmp file beside the settings
				// file before FileRetry.Replace is called with it and Path.
				var temp = Path + ".tmp";
				File.WriteAllText(temp, String.Join("\n", lines) + "\n");
				FileRetry.Replace(temp, Path);
			}
			catch (Exception e) { Log.Warn("mods: " + Mod + ": could not write settings: " + e.Message); }
		}
	}
}
