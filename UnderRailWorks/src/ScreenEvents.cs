/*
 * Holds the Created hooks for the load, save and credits screens, and the payload classes handed
 * to screen and frame events. Every payload has an internal constructor and internal setters, so
 * only the wrapper creates and fills them, and mods can only read them.
 */
using System;

namespace UnderRailWorks {
    public static class LoadGameScreen {
        public static readonly Hook<Action<LoadGameScreenBuilt>> Created = new Hook<Action<LoadGameScreenBuilt>>("LoadGameScreen.Created");
    }

    public static class SaveGameScreen {
        public static readonly Hook<Action<SaveGameScreenBuilt>> Created = new Hook<Action<SaveGameScreenBuilt>>("SaveGameScreen.Created");
    }

    public static class CreditsScreen {
        public static readonly Hook<Action<CreditsScreenBuilt>> Created = new Hook<Action<CreditsScreenBuilt>>("CreditsScreen.Created");
    }

    public sealed class HudBuilt {
        internal HudBuilt() {
        }

        public UiElement Root { get; internal set; }
    }

    public sealed class MainMenuBuilt {
        internal MainMenuBuilt() {
        }

        public UiElement Root { get; internal set; }
    }

    public sealed class OptionsScreenBuilt {
        internal OptionsScreenBuilt() {
        }

        public UiElement Window { get; internal set; }
    }

    public sealed class LoadGameScreenBuilt {
        internal LoadGameScreenBuilt() {
        }

        public UiElement Root { get; internal set; }

        /// <summary>
        /// Set by the wrapper when the payload is built; handlers can branch on it for the same
        /// hook.
        /// </summary>
        public bool InGame { get; internal set; }
    }

    public sealed class SaveGameScreenBuilt {
        internal SaveGameScreenBuilt() {
        }

        public UiElement Root { get; internal set; }
    }

    public sealed class CreditsScreenBuilt {
        internal CreditsScreenBuilt() {
        }

        public UiElement Root { get; internal set; }
    }

    /// <summary>
    /// Carries no data; the event itself is the signal.
    /// </summary>
    public sealed class HudGone {
        internal HudGone() {
        }
    }

    public sealed class GameUpdate {
        internal GameUpdate() {
        }

        public double Seconds { get; internal set; }
    }
}
