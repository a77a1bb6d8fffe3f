/*
 * Gives mods a way to start a conversation between two characters and to follow it through the
 * data classes TalkLine and TalkOption. Talk checks that both characters carry the needed game
 * aspects and that no conversation is already open, then packs everything into a TalkHooks.Run.
 * That run is either started at once or, when the characters are apart, parked in
 * TalkHooks.Walking while the speaker walks over. IsOpen, Close, CloseShown and IsShown all read
 * the shared state held in TalkHooks. AnswerLabel is the object handed to AnswerText subscribers
 * so they can rewrite an option's text before it is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TimelapseVertigo.Game.Controllers;

namespace UnderRailWorks {
    /// <summary>One dialogue option of the line being spoken</summary>
    public sealed class TalkOption {
        /// <summary>The option's number</summary>
        public int Index { get; internal set; }

        /// <summary>The option's text</summary>
        public string Text { get; internal set; }

        /// <summary>Whether the option can be chosen</summary>
        public bool Enabled { get; internal set; }
    }

    /// <summary>One line of a conversation</summary>
    public sealed class TalkLine {
        /// <summary>The character the conversation is held as</summary>
        public Character Talker { get; internal set; }

        /// <summary>The name shown as the line's speaker</summary>
        public string Speaker { get; internal set; }

        /// <summary>The character behind that name, or <see langword="null"/> when there is none</summary>
        public Character SpeakerCharacter { get; internal set; }

        /// <summary>The line's text</summary>
        public string Text { get; internal set; }

        /// <summary>The line exactly as the game has it, markup included</summary>
        public string RawText { get; internal set; }

        /// <summary>The dialogue options offered with the line</summary>
        public IList<TalkOption> Options { get; internal set; }
    }

    /// <summary>
    ///   An editable view of one dialogue option's label before it is drawn.
    /// </summary>
    public sealed class AnswerLabel {
        /// <summary>
        /// A backing field is kept so that the setter can refuse null.
        /// </summary>
        string text;

        /// <summary>
        /// The constructor is internal, so only the library creates labels to pass to AnswerText
        /// subscribers.
        /// </summary>
        internal AnswerLabel() { }

        /// <summary>The option's number</summary>
        public int Index { get; internal set; }

        /// <summary>
        ///   The option's text as it will be drawn; setting <see langword="null"/> is ignored.
        /// </summary>
        public string Text {
            get { return text; }
            // Setting null keeps the previous text, so a subscriber cannot blank a label by
            // accident.
            set { if (value != null) { text = value; } }
        }
    }

    /// <summary>
    ///   Lets a mod hold a conversation between a character and an NPC through the game's own
    ///   dialogue: the lines arrive through <c>onLine</c>, options are picked with
    ///   <see cref="Choose"/> and the end is reported through <c>onEnd</c>.
    /// </summary>
    public static class TalkAs {
        /// <summary>Called with each option's label before it is drawn, so its text can be changed</summary>
        public static readonly Hook<Action<AnswerLabel>> AnswerText = new Hook<Action<AnswerLabel>>("TalkAs.AnswerText");

        /// <summary>
        ///   Starts a conversation between <paramref name="speaker"/> and <paramref name="npc"/>.
        ///   Returns <see langword="false"/> when it cannot be started.
        /// </summary>
        public static bool Talk(Character speaker, Character npc, Action<TalkLine> onLine, Action onEnd) {
            // The game is not kept paused unless the caller asks for it.
            return Talk(speaker, npc, onLine, onEnd, false);
        }

        /// <summary>
        ///   <see cref="Talk(Character, Character, Action{TalkLine}, Action)"/>; with
        ///   <paramref name="pause"/> the game is kept paused during the conversation. When the
        ///   speaker is too far from the NPC, it first walks to the nearest free tile beside it.
        /// </summary>
        public static bool Talk(Character speaker, Character npc, Action<TalkLine> onLine, Action onEnd, bool pause) {
            // Each lookup passes null along instead of throwing, so a missing character, a wrong
            // entity type or a missing aspect all end in the single check below.
            var who = speaker == null ? null : speaker.Entity as c5x;
            var other = npc == null ? null : npc.Entity as c5x;
            // The amc aspect is looked up twice, and its aa() result must be an au2 for the
            // conversation to go ahead.
            var sheet = who == null || who.GetAspect<amc>() == null ? null : who.GetAspect<amc>().aa() as au2;
            var mineSide = who == null ? null : who.GetAspect<j7>();
            var npcMineSide = other == null ? null : other.GetAspect<j7>();
            // A conversation that is active, pending or being walked to blocks a new one, so only
            // one run exists at a time.
            if (sheet == null || mineSide == null || npcMineSide == null || TalkAs.IsOpen) { return false; }
            var run = new Internal.TalkHooks.Run {
                Speaker = who,
                Sheet = sheet,
                OnLine = onLine,
                OnEnd = onEnd,
                Npc = npc,
                Who = speaker,
                Mine = mineSide,
                Theirs = npcMineSide,
                KeepPaused = pause,
            };
            // when the characters are not close, walk to the nearest free tile beside the other character
            var spot = npc.Position;
            // Closeness is measured as the sum of the X and Y gaps. For example, a speaker at
            // (10,10) and an NPC at (12,11) gives 2 + 1 = 3, which is more than 2.5, so the
            // speaker walks; an NPC at (11,11) gives 2, and the conversation starts at once.
            if (Math.Abs(speaker.Position.X - spot.X) + Math.Abs(speaker.Position.Y - spot.Y) > 2.5f) {
                // Free tiles are sorted by closeness to the NPC, and ties go to the tile nearest
                // the speaker.
                var near = World.FreeTilesNear((int)Math.Round(spot.X), (int)Math.Round(spot.Y), 2)
                    .OrderBy(t => Math.Abs(t.X - spot.X) + Math.Abs(t.Y - spot.Y))
                    .ThenBy(t => Math.Abs(t.X - speaker.Position.X) + Math.Abs(t.Y - speaker.Position.Y))
                    .FirstOrDefault();
                // Point.Zero stands for "no tile found", since FirstOrDefault returns it for an
                // empty list. If no tile is found or WalkTo fails, the run is dropped and nothing
                // is registered.
                if (near == Microsoft.Xna.Framework.Point.Zero || !speaker.WalkTo(near.X, near.Y)) {
                    return false;
                }
                // The run is not started here but stored in TalkHooks.Walking, which IsOpen
                // counts, so a second Talk is refused while the speaker walks.
                Internal.TalkHooks.Walking = run;
                run.Waited = 0.0;
            } else {
                Internal.TalkHooks.Start(run);
            }
            // True means the conversation started or the walk began, not that it will go on to
            // open.
            return true;
        }

        /// <summary>
        ///   True while a conversation is active, pending or being walked to
        /// </summary>
        public static bool IsOpen {
            // All three TalkHooks slots count, so IsOpen is already true during the walk and
            // before the dialogue appears.
            get { return Internal.TalkHooks.Active != null || Internal.TalkHooks.Walking != null || Internal.TalkHooks.Pending != null; }
        }

        /// <summary>
        ///   Picks option <paramref name="index"/> of the current line as if the player had
        ///   chosen it; <see langword="false"/> when it cannot be chosen
        /// </summary>
        public static bool Choose(int index) { return Internal.TalkHooks.Choose(index); }

        /// <summary>
        ///   Ends the active conversation at once; the callbacks are not called
        /// </summary>
        public static void Close() {
            var run = Internal.TalkHooks.Active;
            // Only the active run's controller is closed. A run that is still walking or pending,
            // or one without a controller, is left untouched. Its callbacks are dropped first, so
            // the game's close (TalkHooks.Closed) calls none of them.
            if (run != null && run.Controller != null) { run.OnLine = null; run.OnEnd = null; ((LocaleSubInterfaceController<d49, e89>)run.Controller).ad(); }
        }

        /// <summary>
        ///   Closes the conversation shown on screen; <see langword="true"/> when one was shown
        /// </summary>
        public static bool CloseShown() {
            // Unlike Close, this uses whatever controller TalkHooks has as shown, not the active
            // run.
            var controller = Internal.TalkHooks.ShownController;
            if (controller == null) { return false; }
            ((LocaleSubInterfaceController<d49, e89>)controller).ad();
            return true;
        }

        /// <summary>
        ///   <paramref name="text"/> wrapped in the game's colour markup for <paramref name="color"/>
        /// </summary>
        public static string Colored(string text, Microsoft.Xna.Framework.Color color) {
            return "\u0002" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2") + (text ?? string.Empty) + "\u0003";
        }

        /// <summary>True while a conversation is shown on screen</summary>
        public static bool IsShown {
            get { return Internal.TalkHooks.ShownController != null; }
        }

        /// <summary>
        ///   Rebuilds the shown conversation's options; <see langword="false"/> when nothing is shown
        /// </summary>
        public static bool RefreshAnswers() { return Internal.TalkHooks.Refresh(); }
    }
}
