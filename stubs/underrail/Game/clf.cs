/*
 * Stand-in for the game's type clf (not the real game): a key capture field: a control that
 * holds the key picked for a hotkey (s(), a(key)). Clicked (or set listening, g(bool)), it takes
 * the next key pressed on the keyboard, read as the field is drawn each frame.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework.Input;

public class clf : euz
{
    private Keys key;
    private bool listening;
    private Keys[] held = new Keys[0];

    public clf()
    {
        p((sender, e) => listening = true);
    }

    /// <summary>The key picked.</summary>
    public Keys s() { return key; }

    /// <summary>Picks a key.</summary>
    public void a(Keys value) { key = value; }

    /// <summary>Waits for the next key pressed, or stops waiting.</summary>
    public void g(bool value) { listening = value; held = Held(); }

    /// <summary>The keys held down now.</summary>
    static Keys[] Held()
    {
        var keyboard = Keyboard.GetState();
        return ((Keys[])Enum.GetValues(typeof(Keys))).Where(k => k != Keys.None && keyboard.IsKeyDown(k)).ToArray();
    }

    public override void iv(e6d time, cp9 context)
    {
        var now = Held();
        var pressed = now.Except(held).ToArray();
        held = now;
        if (listening && pressed.Length > 0)
        {
            key = pressed[0];
            listening = false;
        }
        base.iv(time, context);
    }
}
