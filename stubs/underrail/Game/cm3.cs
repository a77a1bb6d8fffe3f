/*
 * Stand-in for the game's type cm3 (not the real game): builds formatted text (ecs) from game
 * text: one row (dl6) per line, each a run (bph) in the given pen linking to the given thing,
 * with words wrapped to a width.
 */
using System;
using System.Collections.Generic;

public static class cm3
{
    /// <summary>
    /// The text in rows: split at <paramref name="separator"/>, each line's words wrapped at
    /// <paramref name="width"/> characters (0 for none); <paramref name="skipEmpty"/> drops empty lines.
    /// </summary>
    public static ecs a(d22 pen, string text, object link, int width, string separator, bool skipEmpty)
    {
        var rows = new List<dl6>();
        foreach (var line in (text ?? string.Empty).Split(new[] { separator }, StringSplitOptions.None))
        {
            if (skipEmpty && line.Length == 0) continue;
            var row = string.Empty;
            foreach (var word in line.Split(' '))
            {
                if (width > 0 && row.Length > 0 && row.Length + 1 + word.Length > width)
                {
                    rows.Add(new dl6(new[] { new bph(pen, row, link) }));
                    row = word;
                }
                else row = row.Length == 0 ? word : row + " " + word;
            }
            rows.Add(new dl6(new[] { new bph(pen, row, link) }));
        }
        return new ecs(rows);
    }
}
