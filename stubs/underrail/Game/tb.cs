/*
 * Stand-in for the game's main type tb (not the real game): the FNA Game the stand-in runs. Works
 * hooks its Update and Draw, reads its screen sizes k0/k4 and the last screenshot in field x.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class tb : Game
{
    private readonly GraphicsDeviceManager graphics;

    /// <summary>The last screenshot taken.</summary>
    public Texture2D x;

    public tb()
    {
        graphics = new GraphicsDeviceManager(this);
    }

    protected override void Update(GameTime gameTime) { base.Update(gameTime); }

    protected override void Draw(GameTime gameTime) { base.Draw(gameTime); }

    /// <summary>The back buffer's size.</summary>
    public esj k0() { return new esj(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight); }

    /// <summary>The window's size.</summary>
    public esj k4() { return new esj(Window.ClientBounds.Width, Window.ClientBounds.Height); }
}
