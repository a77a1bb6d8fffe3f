/*
 * The JSON that mod.json, content packs, save data and the update cache are written in. Parse
 * gives Dictionary<string, object> for an object (keys ignore case), List<object> for an array,
 * and string, double, bool or null for the rest; a text that isn't JSON throws FormatException
 * naming the place. Write is the reverse for those types and for any dictionary or sequence.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Parsing walks the text with one index passed by ref through Value, Text, Word and Space, and
    /// each helper leaves it just past what it consumed. Value looks at the first non-space
    /// character and recurses into itself for object members and array items. Every parse error
    /// goes through Bad, which turns that index into a line and column. Writing mirrors this: one
    /// StringBuilder is passed down the recursion with a depth that Line turns into indentation,
    /// and Quote escapes both keys and string values.
    /// </summary>
    internal static class Json
    {
        internal static object Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            int at = 0;
            // A byte order mark left by an editor is skipped.
            if (text.Length > 0 && text[0] == '\uFEFF') at = 1;
            object value = Value(text, ref at);
            Space(text, ref at);
            // Anything other than whitespace after the first complete value is rejected, so "1 2"
            // fails rather than giving 1.
            if (at < text.Length) throw Bad(text, at, "more after the end");
            return value;
        }

        static Exception Bad(string text, int at, string what)
        {
            int line = 1, column = 1;
            for (int i = 0; i < at && i < text.Length; i++)
                if (text[i] == '\n') { line++; column = 1; } else column++;
            return new FormatException("JSON: " + what + " at line " + line + ", column " + column);
        }

        static void Space(string text, ref int at)
        {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        static object Value(string text, ref int at)
        {
            Space(text, ref at);
            if (at >= text.Length) throw Bad(text, at, "a value missing");
            char c = text[at];
            if (c == '{')
            {
                // Assigning through the indexer means a repeated key replaces the earlier value,
                // even when it differs only in case, so {"A":1,"a":2} holds one entry with value
                // 2.
                var map = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                at++;
                Space(text, ref at);
                // An empty object is accepted only right after the brace, so a trailing comma as
                // in {"a":1,} fails at the check for a quoted name.
                if (at < text.Length && text[at] == '}') { at++; return map; }
                while (true)
                {
                    Space(text, ref at);
                    if (at >= text.Length || text[at] != '"') throw Bad(text, at, "a name in quotes expected");
                    string key = Text(text, ref at);
                    Space(text, ref at);
                    if (at >= text.Length || text[at] != ':') throw Bad(text, at, "':' expected");
                    at++;
                    map[key] = Value(text, ref at);
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == '}') { at++; return map; }
                    throw Bad(text, at, "',' or '}' expected");
                }
            }
            if (c == '[')
            {
                var list = new List<object>();
                at++;
                Space(text, ref at);
                // In the same way, [1,] fails because Value then meets ']' and reports a value
                // expected.
                if (at < text.Length && text[at] == ']') { at++; return list; }
                while (true)
                {
                    list.Add(Value(text, ref at));
                    Space(text, ref at);
                    if (at < text.Length && text[at] == ',') { at++; continue; }
                    if (at < text.Length && text[at] == ']') { at++; return list; }
                    throw Bad(text, at, "',' or ']' expected");
                }
            }
            if (c == '"') return Text(text, ref at);
            // Word matches a prefix only, so "truex" reads true here and then fails on the
            // leftover x in the caller.
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;
            // Any run of sign, digit, dot and exponent characters is collected, and
            // double.TryParse decides whether it is a number. So "+1", ".5" and "01" are read as
            // numbers, while "1-2" is not.
            int start = at;
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0) at++;
            double number;
            if (at > start && double.TryParse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return number;
            // The error points at the first character of the rejected value, not where the scan
            // stopped.
            throw Bad(text, start, "a value expected");
        }

        static bool Word(string text, ref int at, string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        static string Text(string text, ref int at)
        {
            var s = new StringBuilder();
            // Skips the opening quote; both callers have already checked that it is there.
            at++;
            while (true)
            {
                if (at >= text.Length) throw Bad(text, at, "a text without its closing quote");
                // Unescaped characters, newlines and tabs included, are copied into the result as
                // they stand.
                char c = text[at++];
                if (c == '"') return s.ToString();
                if (c != '\\') { s.Append(c); continue; }
                if (at >= text.Length) throw Bad(text, at, "a text without its closing quote");
                char e = text[at++];
                switch (e)
                {
                    case 'n': s.Append('\n'); break;
                    case 't': s.Append('\t'); break;
                    case 'r': s.Append('\r'); break;
                    case 'b': s.Append('\b'); break;
                    case 'f': s.Append('\f'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits must follow. Each escape yields one UTF-16 unit,
                        // so a character outside the basic plane comes from two escapes, each
                        // appended alone.
                        if (at + 4 > text.Length || !int.TryParse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw Bad(text, at, "a bad \\u escape");
                        s.Append((char)code);
                        at += 4;
                        break;
                    // Any other escaped character also stands for itself, so \q reads as q.
                    default: s.Append(e); break;   // \" \\ \/
                }
            }
        }

        internal static string Write(object value, bool indented)
        {
            var s = new StringBuilder();
            Write(s, value, indented, 0);
            return s.ToString();
        }

        /// <summary>
        /// The order of checks matters: a string is also IEnumerable, so testing it first keeps it
        /// from being written as an array of characters. Dictionaries are likewise tested before
        /// plain sequences.
        /// </summary>
        static void Write(StringBuilder s, object value, bool indented, int depth)
        {
            if (value == null) { s.Append("null"); return; }
            if (value is bool) { s.Append((bool)value ? "true" : "false"); return; }
            // An enum is written by its name and a char as a one-character string.
            if (value is string || value is char || value is Enum) { Quote(s, value.ToString()); return; }
            if (value is double || value is float || value is decimal || value is int || value is long || value is short
                || value is byte || value is uint || value is ulong || value is ushort || value is sbyte)
            {
                // Invariant culture keeps '.' as the decimal separator. A form such as "1E+20"
                // still reads back, because Parse scans E and +.
                s.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            var map = value as IDictionary;
            if (map != null)
            {
                s.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in map)
                {
                    if (!first) s.Append(',');
                    first = false;
                    Line(s, indented, depth + 1);
                    // Keys are always quoted, so an int key 5 is written as "5".
                    Quote(s, Convert.ToString(e.Key, CultureInfo.InvariantCulture));
                    s.Append(indented ? ": " : ":");
                    Write(s, e.Value, indented, depth + 1);
                }
                // An empty container is written as {} or [] with no line break, because this
                // closing Line runs only after an item.
                if (!first) Line(s, indented, depth);
                s.Append('}');
                return;
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                s.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) s.Append(',');
                    first = false;
                    Line(s, indented, depth + 1);
                    Write(s, item, indented, depth + 1);
                }
                if (!first) Line(s, indented, depth);
                s.Append(']');
                return;
            }
            // Any other object is written as its invariant-culture string, quoted.
            Quote(s, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        static void Line(StringBuilder s, bool indented, int depth)
        {
            // Example: depth 2 gives a newline followed by four spaces.
            if (indented) s.Append('\n').Append(' ', depth * 2);
        }

        static void Quote(StringBuilder s, string text)
        {
            s.Append('"');
            foreach (char c in text)
            {
                if (c == '"') s.Append("\\\"");
                else if (c == '\\') s.Append("\\\\");
                else if (c == '\n') s.Append("\\n");
                else if (c == '\r') s.Append("\\r");
                else if (c == '\t') s.Append("\\t");
                else if (c < ' ') s.Append("\\u").Append(((int)c).ToString("x4"));
                else s.Append(c);
            }
            s.Append('"');
        }
    }
}
