/*
 * Stand-in for the game's type a2x (not the real game): laying out the screen: c(control) puts a
 * control at the screen's top-left corner, where the world view is laid out from.
 */
using Microsoft.Xna.Framework;

public static class a2x
{
    /// <summary>Puts the control at the screen's top-left corner.</summary>
    public static void c(euz control)
    {
        control.Location = Point.Zero;
    }
}
