/*
 * Carries one game feed line as its feed names, a block flag and rows of coloured runs, and turns
 * it into a single string and back. Encode writes a head, which is the comma-joined feeds, then
 * 0x1C, then '1' or '0'. Each row follows after a 0x1D, with its runs split by 0x1E, and each run
 * is eight hex digits of packed colour followed by its text. Decode splits on the same separators
 * in reverse, and Text gives the plain words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

namespace UnderRailWorks
{
    // A line the game put out for a feed, as the mods see it. Which feed or
    // feeds the line is for (one line can go for several at once) and whether
    // it begins a new block, they keep apart from its text; the text keeps
    // its colours.
    public sealed class FeedLine
    {
        public string[] Feeds = new string[0];
        public bool NewBlock;
        public List<List<FeedRun>> Rows = new List<List<FeedRun>>();

        /// <summary>
        /// The match ignores case, so In("Log") is true for a line sent for "log"; it is false
        /// whenever Feeds is empty.
        /// </summary>
        public bool In(string feed)
        {
            return Feeds.Any(f => string.Equals(f, feed, StringComparison.OrdinalIgnoreCase));
        }

        public string Text
        {
            get
            {
                // Runs within a row are joined with nothing between them and rows with one space,
                // e.g. rows ["Hit ", "5"] and ["dmg"] give "Hit 5 dmg".
                return string.Join(" ", Rows.Select(r => string.Concat(r.Select(rr => rr.Text).ToArray())).ToArray());
            }
        }

        // The line for the other side: the feeds and the block flag first,
        // then each row, its runs kept apart by ASCII's own separators, each
        // run its colour in hex and its text.
        public string Encode()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.Join(",", Feeds)).Append('\x1C').Append(NewBlock ? '1' : '0');
            foreach (List<FeedRun> row in Rows)
            {
                sb.Append('\x1D');
                bool first = true;
                foreach (FeedRun r in row)
                {
                    if (!first) sb.Append('\x1E');
                    first = false;
                    // "x8" always gives exactly eight lowercase hex digits, which is what lets
                    // Decode cut the colour off at index 8 with no separator between colour and
                    // text.
                    sb.Append(r.Color.PackedValue.ToString("x8")).Append(Clean(r.Text));
                }
            }
            return sb.ToString();
        }

        private static string Clean(string s)
        {
            // The three separators must become spaces or a run's text would split rows or runs
            // when decoded; tabs and line breaks go too, and null text becomes empty.
            return (s ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')
                .Replace('\x1C', ' ').Replace('\x1D', ' ').Replace('\x1E', ' ');
        }

        public static FeedLine Decode(string text)
        {
            // Null or empty input gives null, not an empty line.
            if (string.IsNullOrEmpty(text)) return null;
            string[] rows = text.Split('\x1D');
            string[] head = rows[0].Split('\x1C');
            FeedLine line = new FeedLine
            {
                Feeds = head[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                NewBlock = head.Length > 1 && head[1] == "1"
            };
            for (int i = 1; i < rows.Length; i++)
            {
                List<FeedRun> r = new List<FeedRun>();
                foreach (string s in rows[i].Split('\x1E'))
                {
                    // A piece shorter than eight characters, or whose first eight aren't hex, is
                    // dropped without failing the line; an empty row still adds an empty list, so
                    // the row count survives the round trip.
                    if (s.Length < 8) continue;
                    uint argb;
                    if (!uint.TryParse(s.Substring(0, 8), NumberStyles.HexNumber, null, out argb)) continue;
                    Color c = new Color(); c.PackedValue = argb;
                    r.Add(new FeedRun(s.Substring(8), c));
                }
                line.Rows.Add(r);
            }
            return line;
        }
    }

    // A line the game put out for a feed, handed to the mods as it's added.
    public sealed class FeedLineAdd
    {
        internal FeedLineAdd() { }

        public FeedLine Line { get; internal set; }
    }
}
