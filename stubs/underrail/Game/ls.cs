/*
 * Stand-in for the game's type ls (not the real game): the player's settings, kept in config.dat
 * (d5x.f()): the key of each hotkey (e()), the interface settings (b()) and the video settings
 * (g(), cnt). a() reads the file, or makes the defaults and writes them when there is none.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Input;
using Ouroboros.Common.Data;
using TimelapseVertigo.Common.Settings;

public class ls
{
    private Hotkeys keys = new Hotkeys();
    private Interface ui = new Interface();
    private cnt video = new cnt();

    /// <summary>Reads the settings file; without one, the defaults, written to it.</summary>
    public static ls a()
    {
        string path = d5x.f();
        if (File.Exists(path)) return CompressedSerializer.DeserializeFromBinaryFileCompressed<ls>(path, SaveGameSerializerBinder.Instance, false);
        var made = new ls();
        CompressedSerializer.SerializeToBinaryFileCompressed(path, made, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, false);
        return made;
    }

    /// <summary>The hotkeys.</summary>
    public Hotkeys e() { return keys; }

    /// <summary>The interface settings.</summary>
    public Interface b() { return ui; }

    /// <summary>The video settings.</summary>
    public cnt g() { return video; }

    /// <summary>The key of each hotkey.</summary>
    public class Hotkeys
    {
        private readonly Dictionary<Hotkey, Keys> bound = new Dictionary<Hotkey, Keys>
        {
            { Hotkey.Inventory, Keys.I },
            { Hotkey.Character, Keys.C },
            { Hotkey.Journal, Keys.J },
            { Hotkey.Map, Keys.M },
            { Hotkey.EndTurn, Keys.Space },
            { Hotkey.QuickSave, Keys.F5 },
            { Hotkey.QuickLoad, Keys.F9 },
            { Hotkey.Highlight, Keys.LeftAlt },
            { Hotkey.ReverseHighlight, Keys.RightAlt },
        };

        /// <summary>The key of each hotkey, by hotkey.</summary>
        public Dictionary<Hotkey, Keys> c() { return bound; }
    }

    /// <summary>The interface settings: its size.</summary>
    public class Interface
    {
        private UiSize size;

        /// <summary>The interface size.</summary>
        public UiSize a() { return size; }

        /// <summary>Sets the interface size.</summary>
        public void b(UiSize value) { size = value; }
    }
}
