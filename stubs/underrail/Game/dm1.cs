/*
 * Stand-in for the game's type dm1 (not the real game): the combat statistics window. yf asks
 * whether the mouse is over one of its controls, reading the mouse once.
 */
using Microsoft.Xna.Framework.Input;

public class dm1 : a9t
{
    protected bool yf(euz control)
    {
        return control != null && control.iz(Mouse.GetState());
    }
}
