/*
 * Stand-in for the game's main type tb (not the real game): the FNA Game the stand-in runs. Works
 * hooks its Update and Draw, reads its screen sizes k0/k4 and the last screenshot in field x. The
 * console's lines come from standard input, read on a thread of their own and run one a frame in
 * Update through the game's console (bdg.c); the game ends when input ends. Initialize registers
 * the game's services (the game itself, the game manager cnk, the workflow runner d4m, the UI's
 * screens, resources with the "Default" font, audio, text feeds, input, combat, the characters'
 * actions, conversations, the player service, the achievement definitions), centres the window
 * (lh), applies its video settings (Display: the back buffer's size, borderless or not, kept on
 * the screen; again whenever the game manager applies the settings) and runs the
 * Startup workflow (the main menu); LoadContent loads the audio bank and makes the music chooser;
 * Update has the player arrive in a zone entered the frame before (d6f.Arrive), then runs the gameplay clock, the music (the chooser picks the song, the bank keeps it
 * playing) and the game screen's frame, sends the mouse to the controls under it (a left click
 * goes to the game screen too) and a key going down to the game screen (and to a focused text box); Draw draws
 * the loading picture or the screens shown, and a screenshot into x when ll() asks. The window
 * is placed through the Windows Forms form behind its handle (lh, li, lj, lk), and lg gives the
 * handle; Works' patcher sends those through FnaWindow.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public class tb : Game
{
    private readonly GraphicsDeviceManager graphics;

    /// <summary>The last screenshot taken.</summary>
    public Texture2D x;

    /// <summary>Whether the next frame is drawn as a screenshot too (ll()).</summary>
    private static bool shotDue;

    /// <summary>The sprite batch and the drawing context every frame is drawn with.</summary>
    private ob batch;
    private cp9 context;

    /// <summary>The audio bank and the music chooser, which picks the game's song each frame.</summary>
    private b6d audio;
    private c4m music;

    /// <summary>The mouse as the last frame found it.</summary>
    private MouseState pressed;

    /// <summary>The keyboard as the last frame found it.</summary>
    private KeyboardState keys;

    /// <summary>Typed lines not run yet.</summary>
    private readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
    private volatile bool inputEnded;

    public tb()
    {
        graphics = new GraphicsDeviceManager(this);
    }

    protected override void Initialize()
    {
        bpo.AddService<tb>(this);
        bpo.AddService<cnk>(new d6f());
        bpo.AddService<d4m>(new GameFlow());
        bjn.a = new bcm();
        bpo.AddService<bcm>(bjn.a);
        Content.RootDirectory = "data";
        bpo.AddService<cne>(new cne(Content));
        bpo.AddService<dd7>(new b6d());
        bpo.AddService<aha>(new a96("Default"));
        bpo.AddService<d1a>(new d1a());
        bpo.AddService<d02>(new crp());
        bpo.AddService<cix>(new ix());
        bpo.AddService<eve>(new eve());
        bpo.AddService<PlayerService>(new PlayerService());
        bpo.AddService<eil>(new eil());
        lh();
        Display();
        base.Initialize();
        enu.a();
        bpo.GetService<d4m>().avp(dla.a(TimelapseVertigo.Common.TimelapseWorkflows.Startup));
        var input = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) typed.Enqueue(line);
            inputEnded = true;
        }) { IsBackground = true, Name = "console input" };
        input.Start();
    }

    protected override void Update(GameTime gameTime)
    {
        ((d6f)bpo.GetService<cnk>()).Arrive();
        string line;
        if (typed.TryDequeue(out line)) bdg.c(line);
        ((d6f)bpo.GetService<cnk>()).d1(gameTime.ElapsedGameTime);
        music.ai6();
        audio.aef();
        var screen = bpo.GetService<ps>() as dka;
        if (screen != null) screen.b(new e6d(gameTime));
        var mouse = Mouse.GetState();
        var screens = bjn.b();
        euz.a(new[] { screens.aa0(), screens.aaw(), screens.aau() }, mouse);
        if (screen != null && mouse.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed && pressed.LeftButton != Microsoft.Xna.Framework.Input.ButtonState.Pressed) screen.a(this, new a3x());
        pressed = mouse;
        var keyboard = Keyboard.GetState();
        var focus = bpo.GetService<d1a>() == null ? null : bpo.GetService<d1a>().aa7() as t3;
        bool shift = keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.LeftShift) || keyboard.IsKeyDown(Microsoft.Xna.Framework.Input.Keys.RightShift);
        foreach (Microsoft.Xna.Framework.Input.Keys key in Enum.GetValues(typeof(Microsoft.Xna.Framework.Input.Keys)))
            if (keyboard.IsKeyDown(key) && !keys.IsKeyDown(key))
            {
                if (focus != null) focus.Typed(key, shift);
                if (screen != null) screen.a(this, new ane(key));
            }
        keys = keyboard;
        if (inputEnded && typed.IsEmpty)
        {
            enu.d();
            Exit();
        }
        base.Update(gameTime);
    }

    /// <summary>The game's own resources: its font, its audio and the music chooser.</summary>
    protected override void LoadContent()
    {
        bpo.GetService<cne>().a("Default", new SpriteFont(18, 8));
        audio = (b6d)bpo.GetService<dd7>();
        audio.a(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        music = new c4m(audio, "theme");
        batch = new ob(GraphicsDevice);
        context = new cp9(GraphicsDevice, batch);
    }

    /// <summary>
    /// Draws a frame in the interface's batch: before any screen shows (the game loading), the
    /// loading picture over the whole back buffer; then the screen shown (sized to the screen),
    /// its popups and its top layer. The cursor's picture goes at the mouse. A screenshot asked
    /// for (ll()) is the frame drawn into a target of the screen's size, at most 2048 by 2048 (a
    /// larger screen's top-left part), kept in x.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        var device = GraphicsDevice;
        var screens = bjn.b();
        if (screens == null || screens.aau() == null)
        {
            var waiting = Mouse.GetState();
            device.Clear(Color.Black);
            context.a(null);
            var loading = Art("loading");
            if (loading != null) batch.xa(loading, new Rectangle(0, 0, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), Color.White);
            Cursor(waiting);
            context.a();
            base.Draw(gameTime);
            return;
        }
        RenderTarget2D shot = null;
        if (shotDue)
        {
            var buffer = device.PresentationParameters;
            shot = new RenderTarget2D(device, Math.Min(buffer.BackBufferWidth, 2048), Math.Min(buffer.BackBufferHeight, 2048), false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.DiscardContents);
            device.SetRenderTarget(shot);
            shotDue = false;
        }
        device.Clear(Color.Black);
        var time = new e6d(gameTime);
        var size = k0();
        context.a(null);
        foreach (var layer in new[] { screens.aau(), screens.aaw(), screens.aa0() })
        {
            if (layer.a3().c != size.c || layer.a3().d != size.d) layer.d(size);
            if (layer.aw()) layer.iv(time, context);
        }
        Cursor(Mouse.GetState());
        context.a();
        if (shot != null)
        {
            device.SetRenderTarget(null);
            x = shot;
        }
        base.Draw(gameTime);
    }

    /// <summary>Asks for a screenshot with the next frame (the picture a save keeps).</summary>
    public static void ll() { shotDue = true; }

    /// <summary>The cursor's picture at the mouse.</summary>
    private void Cursor(MouseState mouse)
    {
        var pointer = Art("cursor");
        if (pointer != null) batch.xa(pointer, new Rectangle(mouse.X, mouse.Y, pointer.Width, pointer.Height), Color.White);
    }

    /// <summary>A picture of the game's resources, or null when there is none.</summary>
    private static Texture2D Art(string name)
    {
        return bpo.GetService<cne>().GetResource<Texture2D>(name, null);
    }

    /// <summary>Applies the video settings: the back buffer and the window take their size, the
    /// window is borderless when it is as large as the screen, and it is kept on the screen.</summary>
    public void Display()
    {
        var mode = efw.a(bpo.GetService<cnk>().aq1().g().a);
        graphics.PreferredBackBufferWidth = mode.a;
        graphics.PreferredBackBufferHeight = mode.b;
        graphics.ApplyChanges();
        var screen = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
        li(mode.a >= screen.Width && mode.b >= screen.Height);
        lk(screen.Width, screen.Height);
    }

    /// <summary>The back buffer's size.</summary>
    public esj k0() { return new esj(graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight); }

    /// <summary>The window's size.</summary>
    public esj k4() { return new esj(Window.ClientBounds.Width, Window.ClientBounds.Height); }

    /// <summary>The window's handle.</summary>
    public IntPtr lg() { return Window.Handle; }

    /// <summary>Centres the window when it is first shown.</summary>
    void lh()
    {
        var form = (Form)Control.FromHandle(Window.Handle);
        if (form != null) form.StartPosition = FormStartPosition.CenterScreen;
    }

    /// <summary>Windowed with a border, or borderless.</summary>
    void li(bool borderless)
    {
        var form = (Form)Control.FromHandle(Window.Handle);
        if (form != null && (form.FormBorderStyle == FormBorderStyle.None) != borderless)
            form.FormBorderStyle = borderless ? FormBorderStyle.None : FormBorderStyle.FixedSingle;
    }

    /// <summary>The window's outer size.</summary>
    esj lj()
    {
        var form = (Form)Control.FromHandle(Window.Handle);
        return form == null ? k4() : new esj(form.Width, form.Height);
    }

    /// <summary>Moves the window so its outer size stays on a screen of the given size.</summary>
    void lk(int screenWidth, int screenHeight)
    {
        var form = (Form)Control.FromHandle(Window.Handle);
        if (form == null) return;
        var at = form.Location;
        var size = lj();
        var kept = new System.Drawing.Point(Math.Max(0, Math.Min(at.X, screenWidth - size.c)), Math.Max(0, Math.Min(at.Y, screenHeight - size.d)));
        if (kept != at) form.Location = kept;
    }
}
