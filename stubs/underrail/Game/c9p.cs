/*
 * Stand-in for the game's type c9p (not the real game): a popup menu that opens at the mouse:
 * yf(parent) puts it on the parent where the mouse is.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

public class c9p : euz
{
    /// <summary>Opens the popup on the parent, at the mouse.</summary>
    public void yf(euz parent)
    {
        var mouse = Mouse.GetState();
        Location = new Point(mouse.X, mouse.Y);
        parent.aox(this);
    }
}
