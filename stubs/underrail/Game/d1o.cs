/*
 * Stand-in for the game's type d1o (not the real game): the player's hotkeys: a(hotkey) the key
 * bound to it in the settings (Keys.None when none), c(hotkey) its label.
 */
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Common.Settings;

public static class d1o
{
    /// <summary>The key bound to the hotkey.</summary>
    public static Keys a(Hotkey hotkey)
    {
        Keys key;
        var game = bpo.GetService<cnk>();
        return game != null && game.aq1().e().c().TryGetValue(hotkey, out key) ? key : Keys.None;
    }

    /// <summary>The hotkey's label.</summary>
    public static string c(Hotkey hotkey)
    {
        return hotkey.ToString();
    }
}
