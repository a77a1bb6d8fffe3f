/*
 * Stand-in for the game's type eg0 (not the real game): the world's highlight marks: b() whether
 * the usable objects' marks show and c() whether the items' marks show (the highlight key held),
 * and a(set, view, keys) a creature's outline: its set gets an Outline layer when the view takes
 * input and the reverse-highlight key is held. Works counts these key reads.
 */
using Microsoft.Xna.Framework.Input;
using TimelapseVertigo.Common.Settings;

public class eg0
{
    /// <summary>Whether the usable objects' highlight marks show.</summary>
    public bool b(KeyboardState keys)
    {
        return keys.IsKeyDown(d1o.a(Hotkey.Highlight));
    }

    /// <summary>Whether the items' highlight marks show.</summary>
    public bool c(KeyboardState keys)
    {
        return keys.IsKeyDown(d1o.a(Hotkey.Highlight));
    }

    /// <summary>Adds the creature's outline to its layer set when it shows.</summary>
    public void a(bym set, mv view, KeyboardState keys)
    {
        if (view.w && keys.IsKeyDown(d1o.a(Hotkey.ReverseHighlight)))
        {
            set.a(new a2f { a = "Outline" });
        }
    }
}
