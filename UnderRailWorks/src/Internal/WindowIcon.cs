/*
 * Gives the game window the game's own icon, taken from the game's executable, after the game
 * object's constructor (the patcher appends the call there, where FNA has made the window). Win32
 * calls only, so it runs where the window is a Windows one: Windows itself, and Proton's Wine.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    public static class WindowIcon
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr ExtractIconW(IntPtr instance, string file, int index);
        [DllImport("user32.dll")]
        static extern IntPtr SendMessageW(IntPtr window, int message, IntPtr wParam, IntPtr lParam);

        const int WM_SETICON = 0x80;

        public static void Apply(object instance)
        {
            try
            {
                Game game = instance as Game;
                if (game == null || !FixSettings.WindowIcon || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                // The patched game keeps the executable's own resources, its icon among them.
                string exe = typeof(ci3).Assembly.Location;
                IntPtr icon = ExtractIconW(IntPtr.Zero, exe, 0);
                // ExtractIcon gives 0 for no icon and 1 for a file that isn't an executable.
                if ((long)icon <= 1) { Log.Write("window icon: none in " + exe); return; }
                IntPtr window = FnaWindow.Hwnd(game.Window.Handle);
                // Big (1) for the task bar and Alt+Tab, small (0) for the title bar.
                SendMessageW(window, WM_SETICON, 1, icon);
                SendMessageW(window, WM_SETICON, IntPtr.Zero, icon);
                Log.Write("window icon: the game's own, from " + exe);
            }
            catch (Exception e) { Log.Warn("window icon: " + e.Message); }
        }
    }
}
