/*
 * Stand-in for the game's type avo (not the real game): a plain text label (a d7w). g() is its
 * text (the d7w's g() is the font), and Color its text colour as a property.
 */
using Microsoft.Xna.Framework;

public class avo : d7w
{
    /// <summary>The text colour.</summary>
    public Color Color
    {
        get { return bo(); }
        set { l(value); }
    }

    /// <summary>The label's text.</summary>
    public new string g()
    {
        return ai();
    }
}
