/*
 * Declares the game-lifecycle hooks mods subscribe to, each a static Hook named after its class
 * and field, plus GameTimeStep, the argument carried by GameTimeAdvanced. Starting is split across
 * NewGame, GameLoaded and GameStarted, and areas get ZoneLoaded and ZoneSettled. Writing a save is
 * bracketed by Saving and Saved, while Update and GameTimeAdvanced cover frames and passing time.
 * GameEnding carries a GameOverAttempt and ExpansionsChanged an ExpansionChange. Nothing here
 * raises the hooks.
 */
using System;

namespace UnderRailWorks
{
    /// <summary>How much game time's passed this tick.</summary>
    public sealed class GameTimeStep
    {
        /// <summary>
        /// Internal constructor and setter: only this library creates and fills the step, so
        /// handlers read Elapsed but can't change it.
        /// </summary>
        internal GameTimeStep() { }
        /// <summary>How much game time passed.</summary>
        public TimeSpan Elapsed { get; internal set; }
    }

    /// <summary>Things happening to the game that mods can hook into.</summary>
    public static class GameEvents
    {
        /// <summary>Game time advancing; "Elapsed" is how much time passed this tick.</summary>
        public static readonly Hook<Action<GameTimeStep>> GameTimeAdvanced = new Hook<Action<GameTimeStep>>("GameEvents.GameTimeAdvanced");

        /// <summary>The game's about to end.</summary>
        public static readonly Hook<Action<GameOverAttempt>> GameEnding = new Hook<Action<GameOverAttempt>>("GameEvents.GameEnding");

        /// <summary>The set of the game's expansions that are in use has changed.</summary>
        public static readonly Hook<Action<ExpansionChange>> ExpansionsChanged = new Hook<Action<ExpansionChange>>("GameEvents.ExpansionsChanged");

        /// <summary>A new game is starting.</summary>
        public static readonly Hook<Action<GameStart>> NewGame = new Hook<Action<GameStart>>("GameEvents.NewGame");

        /// <summary>A save has been loaded.</summary>
        public static readonly Hook<Action<GameStart>> GameLoaded = new Hook<Action<GameStart>>("GameEvents.GameLoaded");

        /// <summary>The game has started.</summary>
        public static readonly Hook<Action<GameStart>> GameStarted = new Hook<Action<GameStart>>("GameEvents.GameStarted");

        /// <summary>An area has been loaded.</summary>
        public static readonly Hook<Action<ZoneLoad>> ZoneLoaded = new Hook<Action<ZoneLoad>>("GameEvents.ZoneLoaded");

        /// <summary>Just before a save is written to disk.</summary>
        public static readonly Hook<Action<SaveWrite>> Saving = new Hook<Action<SaveWrite>>("GameEvents.Saving");

        /// <summary>Just after a save's been written to disk.</summary>
        public static readonly Hook<Action<SaveWrite>> Saved = new Hook<Action<SaveWrite>>("GameEvents.Saved");

        /// <summary>An area has settled, after <see cref="ZoneLoaded"/>.</summary>
        public static readonly Hook<Action<ZoneLoad>> ZoneSettled = new Hook<Action<ZoneLoad>>("GameEvents.ZoneSettled");

        /// <summary>The game's per-frame update.</summary>
        public static readonly Hook<Action<GameUpdate>> Update = new Hook<Action<GameUpdate>>("GameEvents.Update");
    }
}
