/*
 * The text of a mod's settings file, config\<mod id>.ini: name=value lines, ';' or '#' comments,
 * names ignoring case. Names starting with '@' are Works' own notes about the mod (a window's
 * place, the file's format); the rest are the player's values. A name or value the file couldn't
 * give back as it was given (spaces at either end, a line break, a '=' in a name) is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnderRailWorks.Internal
{
    internal static class ModIni
    {
        /// <summary>The format these files are written in.</summary>
        const int Format = 1;
        const string FormatKey = "@format";

        /// <summary>A new file's text: its format note, then the mod's defaults.</summary>
        internal static string WithFormat(string defaults)
        {
            return FormatKey + "=" + Format + "\n" + defaults;
        }

        /// <summary>Fills values (the player's) and works (the '@' notes, '@' kept); returns the format the file says (0 when none).</summary>
        internal static int Parse(IEnumerable<string> lines, Dictionary<string, string> values, Dictionary<string, string> works)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || split <= 0) continue;
                string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
                if (key.StartsWith("@")) works[key] = value; else values[key] = value;
            }
            string f;
            return works.TryGetValue(FormatKey, out f) ? ParseInt(f, 0, 0, int.MaxValue) : 0;
        }

        /// <summary>Why a name can't be a setting's, or null.</summary>
        internal static string KeyProblem(string key)
        {
            if (string.IsNullOrEmpty(key)) return "no name";
            if (key.Trim() != key) return "spaces at the start or end of a name";
            if (key.IndexOfAny(new[] { '=', '\n', '\r' }) >= 0) return "'=' or a line break in a name";
            if (key[0] == ';' || key[0] == '#' || key[0] == '@') return "a name can't start with ';', '#' or '@'";
            return null;
        }

        /// <summary>Why a value can't be written, or null.</summary>
        internal static string ValueProblem(string value)
        {
            if (value == null) return "no value (Remove takes a setting out)";
            if (value.Trim() != value) return "spaces at the start or end of a value";
            if (value.IndexOfAny(new[] { '\n', '\r' }) >= 0) return "a line break in a value";
            return null;
        }

        /// <summary>The lines with key's line set to the value: in place of the first one (any others dropped), or added at the end.</summary>
        internal static List<string> Set(IEnumerable<string> lines, string key, string value)
        {
            var result = new List<string>();
            bool done = false;
            foreach (string line in lines)
            {
                string word = line.TrimStart();
                int at = line.IndexOf('=');
                if (at > 0 && !word.StartsWith(";") && !word.StartsWith("#") && string.Equals(line.Substring(0, at).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    if (!done) result.Add(key + "=" + value);
                    done = true;
                }
                else result.Add(line);
            }
            if (!done) result.Add(key + "=" + value);
            return result;
        }

        /// <summary>A whole number kept between min and max; fallback when it isn't one.</summary>
        internal static int ParseInt(string value, int fallback, int min, int max)
        {
            int v;
            if (!int.TryParse((value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return fallback;
            return Math.Max(min, Math.Min(max, v));
        }
    }
}
