/*
 * Stand-in for the game's type ae8 (not the real game): a light: its colour (b) and kind (a).
 */
using Microsoft.Xna.Framework;
using Ouroboros.Playfield.Lightning;

public class ae8
{
    private readonly Color colour;
    private readonly LightType kind;

    public ae8(Color colour, LightType kind)
    {
        this.colour = colour;
        this.kind = kind;
    }

    /// <summary>The colour.</summary>
    public Color b() { return colour; }

    /// <summary>Brightens or darkens.</summary>
    public LightType a() { return kind; }
}
