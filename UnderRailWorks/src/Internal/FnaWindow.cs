/*
 * Gives the mod one set of calls for the game window, whether the window is a Windows Forms form
 * or an SDL window under FNA. Form returns either the Form behind the handle or a private Window
 * shim holding FNA's GameWindow. Each getter and setter takes that object back, works on the form
 * where it is one, and otherwise goes through GameWindow or SDL. Hwnd turns an SDL window pointer
 * into its Win32 handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace UnderRailWorks.Internal
{
    // The game's own window: on an FNA build the window handle is the SDL
    // window's, not a form's, so placing and sizing it goes through SDL and
    // FNA's GameWindow, and through the form where there is one.
    public static class FnaWindow
    {
        [DllImport("SDL3", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool SDL_SetWindowPosition(IntPtr window, int x, int y);

        [DllImport("SDL3", CallingConvention = CallingConvention.Cdecl)]
        private static extern uint SDL_GetWindowProperties(IntPtr window);
        [DllImport("SDL3", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr SDL_GetPointerProperty(uint props, string name, IntPtr fallback);

        // The form itself where the handle is one, or a shim over FNA's
        // GameWindow where it isn't.
        public static object Form(Microsoft.Xna.Framework.GameWindow window)
        {
            // Control.FromHandle gives null when no form owns the handle, and then the shim is
            // made.
            Form f = Control.FromHandle(window.Handle) as Form;
            return f != null ? (object)f : new Window { W = window };
        }

        public static void SetStartPosition(object o, FormStartPosition value)
        {
            Form f = o as Form;
            // On a shim this does nothing.
            if (f != null) f.StartPosition = value;
        }
        public static FormBorderStyle GetBorderStyle(object o)
        {
            Form f = o as Form;
            // For a shim only two styles exist: borderless reads as None, and anything else reads
            // as Sizable.
            return f != null ? f.FormBorderStyle : ((Window)o).W.IsBorderlessEXT ? FormBorderStyle.None : FormBorderStyle.Sizable;
        }
        public static void SetBorderStyle(object o, FormBorderStyle value)
        {
            Form f = o as Form;
            // For a shim, setting any style but None turns the border back on.
            if (f != null) f.FormBorderStyle = value;
            else ((Window)o).W.IsBorderlessEXT = value == FormBorderStyle.None;
        }
        public static Point GetLocation(object o)
        {
            Form f = o as Form;
            if (f != null) return f.Location;
            // The shim reports GameWindow's ClientBounds, the client-area rectangle; a form's
            // Location, Width and Height include its frame.
            Microsoft.Xna.Framework.Rectangle cb = ((Window)o).W.ClientBounds;
            return new Point(cb.X, cb.Y);
        }
        public static void SetLocation(object o, Point value)
        {
            Form f = o as Form;
            // For a shim the move goes straight to SDL with the window's handle, and SDL's result
            // is not checked.
            if (f != null) f.Location = value;
            else SDL_SetWindowPosition(((Window)o).W.Handle, value.X, value.Y);
        }
        public static int GetWidth(object o)
        {
            // The cast is to Control; a Form is one, so a form takes this branch.
            Control c = o as Control;
            return c != null ? c.Width : ((Window)o).W.ClientBounds.Width;
        }
        public static int GetHeight(object o)
        {
            Control c = o as Control;
            return c != null ? c.Height : ((Window)o).W.ClientBounds.Height;
        }

        // The Win32 handle behind an SDL window (SDL's
        // "SDL.window.win32.hwnd" property); the handle given where there's
        // none or it can't be read.
        public static IntPtr Hwnd(IntPtr handle)
        {
            if (!FnaMode.Active || handle == IntPtr.Zero) return handle;
            try
            {
                // This reads the window's property set, then the Win32 handle in it, with zero as
                // fallback. A zero result, a non-FNA build or a zero handle returns the handle
                // unchanged. A missing SDL3 is logged and also returns it.
                IntPtr win = SDL_GetPointerProperty(SDL_GetWindowProperties(handle), "SDL.window.win32.hwnd", IntPtr.Zero);
                return win != IntPtr.Zero ? win : handle;
            }
            catch (Exception e) { Log.Warn("window handle: " + e.Message); return handle; }
        }

        // The shim over FNA's GameWindow.
        private sealed class Window { public Microsoft.Xna.Framework.GameWindow W; }
    }
}
