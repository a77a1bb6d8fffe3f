/*
 * Stand-in for the game's type bdg (not the real game): the game console. a(format, args) prints
 * a line (to standard output, where the stand-in's console lines are read); c(line) runs a typed
 * line through the game's own commands (b, by their first word, filled by the game).
 */
using System;
using System.Collections.Generic;

public static class bdg
{
    /// <summary>The game's own console commands by name; each gets the line's words after the name.</summary>
    public static readonly Dictionary<string, Action<string[]>> b = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Prints a line.</summary>
    public static void a(string format, params object[] args)
    {
        Console.WriteLine(string.Format(format, args));
    }

    /// <summary>Runs a typed line.</summary>
    public static void c(string line)
    {
        var words = (line ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Action<string[]> command;
        if (!b.TryGetValue(words[0], out command))
        {
            a("Unknown command: {0}", words[0]);
            return;
        }
        var rest = new string[words.Length - 1];
        Array.Copy(words, 1, rest, 0, rest.Length);
        command(rest);
    }
}
