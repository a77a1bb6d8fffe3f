/*
 * Stand-in for the game's type aji (not the real game): the game's languages. The static a
 * (declared as Active, named a after the build) is the language played in; a(model, name) puts a
 * loaded conversation into that language: for a language other than english, each text node
 * named in data/dialogs/<language>/<name>.txt ("node name=text" lines) takes that text.
 */
using System;
using System.Collections.Generic;
using System.IO;

public static class aji
{
    /// <summary>The language played in; null for english.</summary>
    [GameName("a")]
    public static evo Active;

    /// <summary>Puts the conversation into the language played in.</summary>
    public static void a(azm model, string name)
    {
        if (Active == null || string.Equals(Active.a, "english", StringComparison.OrdinalIgnoreCase)) return;
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dialogs", Active.a, name + ".txt");
        if (!File.Exists(file)) return;
        var texts = new Dictionary<string, string>();
        foreach (var line in File.ReadAllLines(file))
        {
            var eq = line.IndexOf('=');
            if (eq > 0) texts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
        }
        var seen = new HashSet<d55>();
        var next = new Stack<d55>();
        if (model.b() != null) next.Push(model.b());
        while (next.Count > 0)
        {
            var node = next.Pop();
            if (!seen.Add(node)) continue;
            string text;
            if (node is dzc && texts.TryGetValue(node.j(), out text)) ((dzc)node).b(text);
            foreach (var child in node.k()) next.Push(child);
        }
    }
}
