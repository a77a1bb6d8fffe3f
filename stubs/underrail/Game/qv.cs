/*
 * Stand-in for the game's type qv (not the real game): the game's text by path (as
 * "quests/<id>"); b(path) is the text, null when there is none; a(path, text) sets it as the game
 * reads its text files.
 */
using System.Collections.Generic;

public static class qv
{
    private static readonly Dictionary<string, string> texts = new Dictionary<string, string>();

    public static string b(string path)
    {
        string text;
        return path != null && texts.TryGetValue(path, out text) ? text : null;
    }

    public static void a(string path, string text)
    {
        texts[path] = text;
    }
}
