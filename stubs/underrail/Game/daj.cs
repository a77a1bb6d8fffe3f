/*
 * Stand-in for the game's type daj (not the real game): the surface the world is shown on, the
 * control that takes the mouse wherever it is inside the window.
 */
using Microsoft.Xna.Framework.Input;

public class daj : euz
{
    private int width;
    private int height;

    public daj(int width, int height)
    {
        this.width = width;
        this.height = height;
    }

    /// <summary>Whether the mouse is inside the surface.</summary>
    public override bool iz(MouseState mouse)
    {
        return mouse.X >= 0 && mouse.Y >= 0 && mouse.X < width && mouse.Y < height;
    }
}
