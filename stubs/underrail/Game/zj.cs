/*
 * Stand-in for the game's type zj (not the real game): a window whose yf asks whether the mouse is
 * over one of its controls, reading the mouse once.
 */
using Microsoft.Xna.Framework.Input;

public class zj : euz
{
    protected bool yf(euz control)
    {
        return control != null && control.iz(Mouse.GetState());
    }
}
