/*
 * Stand-in for the game's type ane (not the real game): a key press handed to the screens: the
 * key (a, read by name).
 */
using System;
using Microsoft.Xna.Framework.Input;

public class ane : EventArgs
{
    public Keys a;

    public ane(Keys key)
    {
        a = key;
    }
}
