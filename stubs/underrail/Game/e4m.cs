/*
 * Stand-in for the game's type e4m (not the real game): a plain sprite, one picture cut from one
 * texture, with no animation or variants.
 */
using Microsoft.Xna.Framework.Graphics;

public class e4m : chf
{
    public e4m(Texture2D texture) : base(texture) { }
}
