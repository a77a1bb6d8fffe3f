/*
 * Stand-in for the game's type zt (not the real game): a text button, as the main menu, the
 * Escape menu and dialogs use it. Its text colour (a) and its state colours (b, c, h) are the
 * fields Works copies and tints by name.
 */
using Microsoft.Xna.Framework;

public class zt : cao
{
    internal Color a = Color.White;
    internal Color b = Color.White;
    internal Color c = Color.White;
    internal Color h = Color.White;
}
