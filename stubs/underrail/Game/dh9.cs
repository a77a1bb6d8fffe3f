/*
 * Stand-in for the game's type dh9 (not the real game): the interface's own words (button labels
 * like "Close" and "Cancel") in the player's language; c(key) gives the word, the key itself when
 * it has no translation.
 */
using System.Collections.Generic;

public static class dh9
{
    private static readonly Dictionary<string, string> words = new Dictionary<string, string>();

    public static string c(string key)
    {
        string word;
        return key != null && words.TryGetValue(key, out word) ? word : key;
    }

    public static void a(string key, string word)
    {
        words[key] = word;
    }
}
