/*
 * Stand-in for FNA (not the real library): the game object and its frame loop, the window, the
 * graphics device manager, game time, launch parameters and FNA's log hooks. Run calls
 * Initialize, then Update and Draw once a frame until Exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public class GameTime
    {
        public GameTime() { }

        public GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            TotalGameTime = totalGameTime;
            ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan TotalGameTime { get; set; }
        public TimeSpan ElapsedGameTime { get; set; }
    }

    /// <summary>The game's window: a title, a handle (none here) and its client area.</summary>
    public class GameWindow
    {
        public string Title { get; set; }
        public IntPtr Handle { get; set; }
        public Rectangle ClientBounds { get; set; }
        public bool IsBorderlessEXT { get; set; }
    }

    /// <summary>Services by type, as FNA's game keeps them.</summary>
    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void AddService(Type type, object provider) { services[type] = provider; }

        public object GetService(Type type)
        {
            object provider;
            return services.TryGetValue(type, out provider) ? provider : null;
        }
    }

    public class Game : IDisposable
    {
        private bool exiting;

        public Game()
        {
            Window = new GameWindow();
            Services = new GameServiceContainer();
            Content = new ContentManager(Services);
            TargetElapsedTime = TimeSpan.FromTicks(166667);
            IsFixedTimeStep = true;
        }

        public GameWindow Window { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; private set; }
        public TimeSpan TargetElapsedTime { get; set; }
        public bool IsFixedTimeStep { get; set; }
        public bool IsMouseVisible { get; set; }

        /// <summary>The device of the game's GraphicsDeviceManager, once Run made it.</summary>
        public GraphicsDevice GraphicsDevice
        {
            get
            {
                var manager = (GraphicsDeviceManager)Services.GetService(typeof(GraphicsDeviceManager));
                return manager == null ? null : manager.GraphicsDevice;
            }
        }

        /// <summary>
        /// Makes the device, calls Initialize, then once a frame Update and Draw, each frame one
        /// TargetElapsedTime later in game time (and, with a fixed time step, in real time too),
        /// until Exit is called.
        /// </summary>
        public void Run()
        {
            var manager = (GraphicsDeviceManager)Services.GetService(typeof(GraphicsDeviceManager));
            if (manager != null) manager.ApplyChanges();
            Initialize();
            var time = new GameTime(TimeSpan.Zero, TimeSpan.Zero);
            var clock = Stopwatch.StartNew();
            while (!exiting)
            {
                time = new GameTime(time.TotalGameTime + TargetElapsedTime, TargetElapsedTime);
                if (IsFixedTimeStep)
                {
                    var wait = time.TotalGameTime - clock.Elapsed;
                    if (wait > TimeSpan.Zero) Thread.Sleep(wait);
                }
                Update(time);
                if (exiting) break;
                Draw(time);
            }
        }

        /// <summary>Ends Run once the frame under way is done.</summary>
        public void Exit() { exiting = true; }

        protected virtual void Initialize() { LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Dispose() { }
    }

    /// <summary>Makes the game's device at the preferred back buffer size and keeps the window's size to it.</summary>
    public class GraphicsDeviceManager
    {
        private readonly Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            PreferredBackBufferWidth = 800;
            PreferredBackBufferHeight = 480;
            game.Services.AddService(typeof(GraphicsDeviceManager), this);
        }

        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }
        public GraphicsDevice GraphicsDevice { get; private set; }

        /// <summary>Makes the device on first use, then sizes its back buffer and the window to the preferred size.</summary>
        public void ApplyChanges()
        {
            if (GraphicsDevice == null)
                GraphicsDevice = new GraphicsDevice(new PresentationParameters());
            var pp = GraphicsDevice.PresentationParameters;
            pp.BackBufferWidth = PreferredBackBufferWidth;
            pp.BackBufferHeight = PreferredBackBufferHeight;
            GraphicsDevice.SetRenderTarget(null);
            var at = game.Window.ClientBounds;
            game.Window.ClientBounds = new Rectangle(at.X, at.Y, PreferredBackBufferWidth, PreferredBackBufferHeight);
        }
    }

    /// <summary>The command line's "-name value" pairs.</summary>
    public class LaunchParameters : Dictionary<string, string>
    {
        public LaunchParameters()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 1; i < args.Length - 1; i++)
                if (args[i].StartsWith("-") && args[i].Length > 1 && !ContainsKey(args[i].Substring(1)))
                {
                    Add(args[i].Substring(1), args[i + 1]);
                    i++;
                }
        }
    }

    /// <summary>Where FNA sends its log lines; the program sets each.</summary>
    public static class FNALoggerEXT
    {
        public static Action<string> LogInfo;
        public static Action<string> LogWarn;
        public static Action<string> LogError;
    }
}
