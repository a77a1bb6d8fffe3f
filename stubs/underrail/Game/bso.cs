/*
 * Stand-in for the game's type bso (not the real game): the mouse cursor; abb(point) puts it at a
 * point of the window.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

public class bso
{
    /// <summary>Puts the cursor at the point.</summary>
    public void abb(Point at)
    {
        Mouse.SetPosition(at.X, at.Y);
    }
}
