/*
 * A mod's rebindable key (Keybinds.Add) and the record of a rebind (Keybinds.Changed). The key is
 * kept in the mod's settings under SettingKey; Pressed is what a mod's update asks.
 */
using Microsoft.Xna.Framework.Input;

namespace UnderRailWorks
{
    public sealed class Keybind
    {
        internal Keybind() { }

        /// <summary>Its entry in the game's hotkey list.</summary>
        internal TimelapseVertigo.Common.Settings.Hotkey Slot;
        /// <summary>The mod's id and name.</summary>
        public string Mod { get; internal set; }
        public string ModName { get; internal set; }
        public string Id { get; internal set; }
        public string Label { get; internal set; }
        public Keys DefaultKey { get; internal set; }
        /// <summary>The key it is bound to now (Keys.None: unbound).</summary>
        public Keys Key { get; internal set; }
        /// <summary>False once its mod is unloaded (until it adds it again).</summary>
        public bool Active { get; internal set; } = true;
        /// <summary>The name its key is saved under in the mod's settings.</summary>
        public string SettingKey => "key." + Id;

        /// <summary>Went down this frame (and nobody is typing), or a command is replaying it.</summary>
        public bool Pressed => ReferenceEquals(Keybinds.Replaying, this)
            || Active && Key != Keys.None && !Input.Typing && Input.Pressed(Key);

        /// <summary>Binds it to another key, as Options -> Controls would: saved, and Keybinds.Changed told.</summary>
        public void Rebind(Keys key) { Keybinds.Set(this, key, false); }
    }

    /// <summary>A keybind given another key.</summary>
    public sealed class KeybindChange
    {
        internal KeybindChange() { }
        public Keybind Keybind { get; internal set; }
        public Keys OldKey { get; internal set; }
        public Keys Key { get; internal set; }
        /// <summary>Changed in Options -> Controls (rather than by a mod).</summary>
        public bool InOptions { get; internal set; }
    }
}
