/*
 * Stand-in for FNA (not the real library): keyboard and mouse input. The states are plain values
 * the stand-in game sets (Keyboard.SetState, Mouse.SetState, Mouse.SetPosition); GetState returns
 * what was set last.
 */
using System;

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>XNA's key codes (names are parsed from settings, so all of them are here).</summary>
    public enum Keys
    {
        None = 0, Back = 8, Tab = 9, Enter = 13, Pause = 19, CapsLock = 20, Kana = 21, Kanji = 25, Escape = 27,
        ImeConvert = 28, ImeNoConvert = 29, Space = 32, PageUp = 33, PageDown = 34, End = 35, Home = 36,
        Left = 37, Up = 38, Right = 39, Down = 40, Select = 41, Print = 42, Execute = 43, PrintScreen = 44,
        Insert = 45, Delete = 46, Help = 47,
        D0 = 48, D1 = 49, D2 = 50, D3 = 51, D4 = 52, D5 = 53, D6 = 54, D7 = 55, D8 = 56, D9 = 57,
        A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
        N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
        LeftWindows = 91, RightWindows = 92, Apps = 93, Sleep = 95,
        NumPad0 = 96, NumPad1 = 97, NumPad2 = 98, NumPad3 = 99, NumPad4 = 100, NumPad5 = 101, NumPad6 = 102,
        NumPad7 = 103, NumPad8 = 104, NumPad9 = 105,
        Multiply = 106, Add = 107, Separator = 108, Subtract = 109, Decimal = 110, Divide = 111,
        F1 = 112, F2 = 113, F3 = 114, F4 = 115, F5 = 116, F6 = 117, F7 = 118, F8 = 119, F9 = 120, F10 = 121,
        F11 = 122, F12 = 123, F13 = 124, F14 = 125, F15 = 126, F16 = 127, F17 = 128, F18 = 129, F19 = 130,
        F20 = 131, F21 = 132, F22 = 133, F23 = 134, F24 = 135,
        NumLock = 144, Scroll = 145,
        LeftShift = 160, RightShift = 161, LeftControl = 162, RightControl = 163, LeftAlt = 164, RightAlt = 165,
        BrowserBack = 166, BrowserForward = 167, BrowserRefresh = 168, BrowserStop = 169, BrowserSearch = 170,
        BrowserFavorites = 171, BrowserHome = 172, VolumeMute = 173, VolumeDown = 174, VolumeUp = 175,
        MediaNextTrack = 176, MediaPreviousTrack = 177, MediaStop = 178, MediaPlayPause = 179, LaunchMail = 180,
        SelectMedia = 181, LaunchApplication1 = 182, LaunchApplication2 = 183,
        OemSemicolon = 186, OemPlus = 187, OemComma = 188, OemMinus = 189, OemPeriod = 190, OemQuestion = 191,
        OemTilde = 192, ChatPadGreen = 202, ChatPadOrange = 203, OemOpenBrackets = 219, OemPipe = 220,
        OemCloseBrackets = 221, OemQuotes = 222, Oem8 = 223, OemBackslash = 226, ProcessKey = 229,
        OemCopy = 242, OemAuto = 243, OemEnlW = 244, Attn = 246, Crsel = 247, Exsel = 248, EraseEof = 249,
        Play = 250, Zoom = 251, Pa1 = 253, OemClear = 254
    }

    public enum ButtonState { Released = 0, Pressed = 1 }

    /// <summary>The keys held down, one bit per key code.</summary>
    public struct KeyboardState : IEquatable<KeyboardState>
    {
        private ulong keys0, keys1, keys2, keys3;

        public KeyboardState(params Keys[] keys)
        {
            keys0 = keys1 = keys2 = keys3 = 0;
            if (keys != null) foreach (var key in keys) Hold((int)key);
        }

        private void Hold(int code)
        {
            ulong bit = 1UL << (code & 63);
            switch (code >> 6) { case 0: keys0 |= bit; break; case 1: keys1 |= bit; break; case 2: keys2 |= bit; break; default: keys3 |= bit; break; }
        }

        public bool IsKeyDown(Keys key)
        {
            int code = (int)key;
            ulong bits = (code >> 6) == 0 ? keys0 : (code >> 6) == 1 ? keys1 : (code >> 6) == 2 ? keys2 : keys3;
            return (bits & (1UL << (code & 63))) != 0;
        }

        public static bool operator ==(KeyboardState a, KeyboardState b)
        {
            return a.keys0 == b.keys0 && a.keys1 == b.keys1 && a.keys2 == b.keys2 && a.keys3 == b.keys3;
        }
        public static bool operator !=(KeyboardState a, KeyboardState b) { return !(a == b); }

        public bool Equals(KeyboardState other) { return this == other; }
        public override bool Equals(object obj) { return obj is KeyboardState && this == (KeyboardState)obj; }
        public override int GetHashCode() { return (keys0 ^ keys1 ^ keys2 ^ keys3).GetHashCode(); }
    }

    public static class Keyboard
    {
        private static KeyboardState state;

        /// <summary>
        /// Until SetState is called this returns the default state, with no key down. Real FNA
        /// reads the platform keyboard here instead.
        /// </summary>
        public static KeyboardState GetState() { return state; }

        /// <summary>Stand-in only: the state GetState returns from now on.</summary>
        public static void SetState(KeyboardState keyboardState) { state = keyboardState; }
    }

    public struct MouseState : IEquatable<MouseState>
    {
        public MouseState(int x, int y, int scrollWheel, ButtonState leftButton, ButtonState middleButton,
            ButtonState rightButton, ButtonState xButton1, ButtonState xButton2)
        {
            X = x;
            Y = y;
            ScrollWheelValue = scrollWheel;
            LeftButton = leftButton;
            MiddleButton = middleButton;
            RightButton = rightButton;
            XButton1 = xButton1;
            XButton2 = xButton2;
        }

        public int X { get; internal set; }
        public int Y { get; internal set; }
        public int ScrollWheelValue { get; private set; }
        public ButtonState LeftButton { get; private set; }
        public ButtonState MiddleButton { get; private set; }
        public ButtonState RightButton { get; private set; }
        public ButtonState XButton1 { get; private set; }
        public ButtonState XButton2 { get; private set; }

        public static bool operator ==(MouseState a, MouseState b)
        {
            return a.X == b.X && a.Y == b.Y && a.ScrollWheelValue == b.ScrollWheelValue && a.LeftButton == b.LeftButton
                && a.MiddleButton == b.MiddleButton && a.RightButton == b.RightButton && a.XButton1 == b.XButton1 && a.XButton2 == b.XButton2;
        }
        public static bool operator !=(MouseState a, MouseState b) { return !(a == b); }

        public bool Equals(MouseState other) { return this == other; }
        public override bool Equals(object obj) { return obj is MouseState && this == (MouseState)obj; }
        public override int GetHashCode() { return X ^ (Y << 16) ^ ScrollWheelValue; }
    }

    public static class Mouse
    {
        private static MouseState state;

        /// <summary>
        /// Until SetState or SetPosition is called this returns the default state: position (0, 0),
        /// wheel 0 and every button Released. Real FNA reads the platform mouse instead.
        /// </summary>
        public static MouseState GetState() { return state; }

        /// <summary>Stand-in only: the state GetState returns from now on.</summary>
        public static void SetState(MouseState mouseState) { state = mouseState; }

        /// <summary>Moves the cursor: the state keeps its wheel and buttons and takes the new position.</summary>
        public static void SetPosition(int x, int y)
        {
            state.X = x;
            state.Y = y;
        }
    }
}
