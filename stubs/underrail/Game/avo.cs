/*
 * Stand-in for the game's type avo (not the real game): a plain text label (a d7w): its text is the
 * control's (ai()), g() its font as the d7w's, and Color its text colour as a property.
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
}
