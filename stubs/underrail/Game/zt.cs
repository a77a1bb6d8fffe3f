/*
 * Stand-in for the game's type zt (not the real game): a text button, as the main menu, the
 * Escape menu and dialogs use it. Its text colour (a) and its state colours (b, c, h) are the
 * fields Works copies and tints by name; the text colour is declared under another name and
 * renamed after the build ([GameName]), as the button also has a method a (it sets the font).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class zt : cao
{
    /// <summary>Where the text sits in the button, top to bottom.</summary>
    public VerticalAlignment VerticalAlignment { get; set; }

    [GameName("a")] internal Color textColour = Color.White;
    internal Color b = Color.White;
    internal Color c = Color.White;
    internal Color h = Color.White;
    SpriteFont font;

    /// <summary>The font the text is written in.</summary>
    public SpriteFont ab()
    {
        return font;
    }

    public void a(SpriteFont value)
    {
        font = value;
    }
}

/// <summary>Where a text sits, top to bottom.</summary>
public enum VerticalAlignment { Top, Center, Bottom }
