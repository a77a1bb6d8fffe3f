/*
 * Stand-in for the game's type clf (not the real game): a key capture field: a control that
 * holds the key picked for a hotkey (s(), a(key)).
 */
using Microsoft.Xna.Framework.Input;

public class clf : euz
{
    private Keys key;

    /// <summary>The key picked.</summary>
    public Keys s() { return key; }

    /// <summary>Picks a key.</summary>
    public void a(Keys value) { key = value; }
}
