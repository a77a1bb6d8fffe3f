/*
 * Stand-in for the game's type egg (not the real game): the classic interface's fonts, by resource
 * name (am text, b popups, e headings), and b(font), the y offset that centres a line of that font
 * in a text box. The popup font is declared under another name and renamed b after the build
 * ([GameName]), as the method b shares its name.
 */
using Microsoft.Xna.Framework.Graphics;

public static class egg
{
    const int BoxHeight = 25;

    /// <summary>The classic text font.</summary>
    public static string am = "Default";

    /// <summary>The classic popup font.</summary>
    [GameName("b")] public static string popupFont = "Default";

    /// <summary>The classic heading font.</summary>
    public static string e = "Default";

    /// <summary>The y offset of a line of the font in a text box.</summary>
    public static int b(string font)
    {
        var resources = dr3.a();
        var loaded = resources == null ? null : resources.GetResource<SpriteFont>(font);
        return loaded == null ? 0 : (BoxHeight - loaded.LineSpacing) / 2;
    }
}
