/*
 * Stand-in for the game's type eb2 (not the real game): formats a game text for a character: each
 * {name} is replaced by the value of that name in the given values, and {Name}, when the values
 * don't hold it, by the character's name.
 */
using Ouroboros.Common.Data;

public static class eb2
{
    public static string a(efk character, PropertyCollection values, string text)
    {
        foreach (var p in values.Properties)
            text = text.Replace("{" + p.Name + "}", p.Value == null ? string.Empty : p.Value.ToString());
        if (character != null) text = text.Replace("{Name}", character.a0());
        return text;
    }
}
