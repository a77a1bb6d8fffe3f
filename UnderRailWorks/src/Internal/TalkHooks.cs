using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using WorksTalk = global::zq;
using LocalTalk = global::e89;
using LocalGreeting = global::el5;
using LocaleTalk = global::d49;
using WorksTalkModel = global::azm;
using Mind = global::c5x;
using Actor = global::b0b;
using Engine = global::dka;
using IGameScreenManager = global::ps;
using GameServices = global::bpo;
using IGlobals = global::cnk;
using StateSheet = global::au2;
using TalkAspect = global::j7;
using FormattedText = global::ecs;
using TextRow = global::dl6;
using TextRun = global::bph;
using RunStyle = global::d22;
using NamedParties = global::cm3;
using AnswerRowModel = global::ejl;

namespace UnderRailWorks.Internal
{
    internal static class TalkHooks
    {
        // One run: who speaks, the state sheet the dialogue reads, and its handlers.
        internal sealed class Run
        {
            /// <summary>
            /// Compared by reference against the opening dialogue's h() in Opening; a dialogue for
            /// anyone else leaves the run pending.
            /// </summary>
            public Mind Speaker;
            public StateSheet Sheet;
            /// <summary>
            /// Called with each line Report builds; an exception from it is logged and does not
            /// stop the dialogue.
            /// </summary>
            public Action<TalkLine> OnLine;
            public Action OnEnd;
            /// <summary>
            /// Set in Opening; Opened, Choose, Closing and Closed act only when the controller they
            /// are given is this one.
            /// </summary>
            public WorksTalk Controller;
            public bool Paused;
            /// <summary>
            /// The sheet SwapIn displaced; null whenever the run's sheet is not swapped in, which
            /// Opened also tests.
            /// </summary>
            public StateSheet Saved;
            public Character Npc;
            public Character Who;
            public TalkAspect Mine, Theirs;
            /// <summary>
            /// Seconds added up by Tick since the walk began, compared against 30 and 2.
            /// </summary>
            public double Waited;
            /// <summary>
            /// When true, Opened and Closing make none of their engine calls.
            /// </summary>
            public bool KeepPaused;
        }

        const BindingFlags Any = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Choose only checks that this lookup succeeded and refuses to answer when it is null.
        /// </summary>
        static readonly MethodInfo Answer = typeof(LocaleTalk).GetMethod("a", Any, null,
            new[] { typeof(int), typeof(FormattedText) }, null);
        /// <summary>
        /// Looked up on the controller's base type; Opened invokes it with false when it exists.
        /// </summary>
        static readonly MethodInfo Show = typeof(WorksTalk).BaseType.GetMethod("b", BindingFlags.Instance | BindingFlags.Public,
            null, new[] { typeof(bool) }, null);
        /// <summary>
        /// Tries the field by name first, then any field of the model's type, so either match lets
        /// Opened read Paused.
        /// </summary>
        static readonly FieldInfo Model = typeof(WorksTalk).GetField("m_a", Any)
            ?? typeof(WorksTalk).GetFields(Any).FirstOrDefault(f => f.FieldType == typeof(WorksTalkModel));
        /// <summary>
        /// Only a field named g of type Actor qualifies; without it LineOf leaves Talker null.
        /// </summary>
        static readonly FieldInfo Initiator = typeof(WorksTalk).GetFields(Any)
            .FirstOrDefault(f => f.Name == "g" && f.FieldType == typeof(Actor));
        /// <summary>
        /// The parameterless a, not Answer's two-argument overload; Refresh invokes it on the shown
        /// panel.
        /// </summary>
        static readonly MethodInfo Rebuild = typeof(LocaleTalk).GetMethod("a", Any, null, Type.EmptyTypes, null);

        /// <summary>
        /// RichRows, RowRuns and StyleFont let RichText reach the row and run lists inside
        /// formatted text and copy a run's style string into a recoloured one.
        /// </summary>
        static readonly FieldInfo RichRows = typeof(FormattedText).GetField("a", BindingFlags.Instance | BindingFlags.Public);
        static readonly FieldInfo StyleFont = typeof(RunStyle).GetField("a", BindingFlags.Instance | BindingFlags.Public);
        static readonly FieldInfo RowRuns = typeof(TextRow).GetField("a", BindingFlags.Instance | BindingFlags.Public);

        /// <summary>
        /// One run per slot: a second Start overwrites Pending, and Opening only ever promotes what
        /// is pending.
        /// </summary>
        internal static Run Pending;
        internal static Run Active;
        internal static Run Walking;

        internal static void Start(Run r)
        {
            // Set before the call so that the Opening prefix can claim the run if a dialogue for
            // the speaker opens during it.
            Pending = r;
            r.Mine.a(r.Theirs, false, null, true);
            // Still pending after the call: the dialogue never opened, so the run ends here.
            if (Pending == r) { Pending = null; End(r); }
        }

        // Waits for the walker to reach the npc, then starts the talk; gives up after a
        // timeout, on a death, without an area or when the walk stalls.
        internal static void Tick(double seconds)
        {
            var r = Walking; if (r == null) return;
            r.Waited += seconds;
            Vector3 who = r.Who.Position, npc = r.Npc.Position;
            // Closeness is the sum of the X and Y gaps, not straight distance: gaps of 1 and 1.5
            // sum to 2.5 and count as close, while 2 and 1 (sum 3) do not.
            bool close = Math.Abs(who.X - npc.X) + Math.Abs(who.Y - npc.Y) <= 2.5f;
            // Checked before the timeout, so a walker who arrives and stops after 30 seconds still
            // starts the talk.
            if (close && !r.Who.IsWalking) { Walking = null; Start(r); return; }
            // The last case catches a walker who has stood still for over 2 seconds with no entry
            // in Character.Walks.
            if (r.Waited > 30 || r.Who.IsDead || r.Npc.IsDead || r.Who.Area == null ||
                (!r.Who.IsWalking && !Character.Walks.ContainsKey(r.Who) && r.Waited > 2))
            { Walking = null; End(r); }
        }

        /// <summary>
        /// Null when the screen manager service is not an Engine, which Opened and Closing check
        /// before using it.
        /// </summary>
        static Engine Game { get { return GameServices.GetService<IGameScreenManager>() as Engine; } }

        // The run's sheet stands in for the game's own while the dialogue reads it.
        static void SwapIn(Run r)
        {
            var cache = GameServices.GetService<IGlobals>().aqu();
            r.Saved = cache.v();
            cache.a(r.Sheet);
        }
        static void SwapOut(Run r)
        {
            // Without a prior SwapIn there is nothing to restore, so a second SwapOut does
            // nothing.
            if (r.Saved == null) return;
            GameServices.GetService<IGlobals>().aqu().a(r.Saved);
            r.Saved = null;
        }

        // A dialogue opening for the pending speaker becomes the active run.
        static void Opening(WorksTalk __instance, LocalTalk __0)
        {
            try
            {
                var r = Pending;
                // The (object) casts force a reference comparison; __0 is the patched method's
                // first argument, the dialogue being opened.
                if (r == null || __0 == null || (object)__0.h() != (object)r.Speaker) return;
                Pending = null; Active = r; r.Controller = __instance;
                SwapIn(r);
            }
            catch (Exception e) { PatchGuard.Failed("TalkAs.Opening", e); }
        }

        // A dialogue that failed to open ends the run; one that opened reports its first line.
        static void Opened(WorksTalk __instance, bool __result)
        {
            var r = Active;
            // Saved being set shows that Opening swapped in for this controller; otherwise this
            // postfix belongs to some other dialogue.
            if (r == null || r.Controller != __instance || r.Saved == null) return;
            // Restored before the result is checked, so the game gets its sheet back whether or
            // not the dialogue opened.
            SwapOut(r);
            if (!__result) { Active = null; End(r); return; }
            try
            {
                if (Show != null) Show.Invoke(__instance, new object[] { false });
                var panel = __instance.h();
                if (panel != null) panel.o(false);
                var engine = Game;
                var model = Model == null ? null : Model.GetValue(__instance) as WorksTalkModel;
                // Kept on the run so that Closing, too, makes its third engine call only when this
                // was true; a missing model counts as not paused.
                r.Paused = model != null && model.g();
                if (engine != null && !r.KeepPaused) { engine.amm(); engine.amg(); if (r.Paused) engine.ami(); }
            }
            catch (Exception e) { Log.Warn("talk: " + e.Message); }
            // Reached even when the block above threw, so the first line is reported regardless.
            Report(r);
        }

        // Answers in the active dialogue. index < 0: the default answer; otherwise the
        // option at that index, if it is there and enabled.
        internal static bool Choose(int index)
        {
            var r = Active;
            if (r == null || r.Controller == null || Answer == null) return false;
            // Both nw() and its at7() must exist; without them the answer is refused.
            var model = r.Controller.nw() == null ? null : r.Controller.nw().at7();
            if (model == null) return false;
            var list = model.d();
            // An option's b().d() is the same test LineOf uses to mark it not Enabled, so a
            // disabled or out-of-range index returns false with nothing sent. With three options,
            // index 3 is refused.
            if (index >= 0 && (list == null || index >= list.Count || list[index].b().d())) return false;
            // The dialogue reads the run's sheet while it answers; the finally block restores the
            // game's sheet even on failure.
            SwapIn(r);
            try
            {
                var talk = r.Controller.nw();
                if (index >= 0) talk.aud(index); else talk.aue();
                // nz() is patched with Shown, so this call also updates the shown controller and
                // feeds the LineShown handlers before Report tells OnLine.
                r.Controller.nz();
                var rebuilt = r.Controller.h();
                if (rebuilt != null) rebuilt.o(false);
            }
            catch (Exception e) { Log.Warn("talk: answer: " + (e.InnerException ?? e).Message); }
            finally { SwapOut(r); }
            // Where the answer led to another dialogue, the hooks already told it.
            if (Active == r) Report(r);
            // True means an answer was attempted; a failure inside it is only logged.
            return true;
        }

        // The run's current line, to its handler.
        static void Report(Run r)
        {
            var line = LineOf(r.Controller);
            if (line == null) return;
            try { if (r.OnLine != null) r.OnLine(line); }
            catch (Exception e) { Log.Warn("talk: a line handler failed: " + e.Message); }
        }

        // The open dialogue as our line: the speaker, the words shown, the options by index.
        internal static TalkLine LineOf(WorksTalk controller)
        {
            var model = controller.nw() == null ? null : controller.nw().at7();
            if (model == null) return null;
            var speaker = controller.nt();
            var init = Initiator == null ? null : Initiator.GetValue(controller) as Mind;
            // Text prefers what nx() returns and falls back to the model's b(); RawText always
            // keeps the model's b().
            var line = new TalkLine
            {
                Talker = init == null ? null : Character.Of(init),
                Speaker = speaker == null ? string.Empty : speaker.fa(),
                Text = controller.nx() ?? model.b(),
                RawText = model.b(), Options = new List<TalkOption>()
            };
            var spoken = speaker == null ? null : speaker.h7() as Mind;
            if (spoken != null) line.SpeakerCharacter = Character.Of(spoken);
            // Options keep their position in the model's list, disabled ones included, so an Index
            // can be passed straight to Choose.
            var options = model.d();
            if (options != null)
                for (int i = 0; i < options.Count; i++)
                    line.Options.Add(new TalkOption { Index = i, Text = options[i].a(), Enabled = !options[i].b().d() });
            return line;
        }

        // Every shown line: remembered as the last shown dialogue and told to the line handlers.
        static void Shown(WorksTalk __instance)
        {
            // Recorded before the handler check, so Refresh and ShownController work even when no
            // line handler is registered.
            shownBy = __instance;
            if (!Dialogs.LineShown.Any) return;
            try
            {
                var line = LineOf(__instance);
                if (line != null) Dialogs.LineShown.Run(h => h(line));
            }
            catch (Exception e) { Log.Warn("talk: conversation line: " + e.Message); }
        }

        static void Closing(WorksTalk __instance)
        {
            try
            {
                var r = Active;
                if (r == null || r.Controller != __instance) return;
                var engine = Game;
                // Skipped when KeepPaused is set; the last call is made only when the dialogue
                // opened paused.
                if (engine != null && !r.KeepPaused) { engine.aml(); engine.amf(); if (r.Paused) engine.amh(); }
            }
            catch (Exception e) { PatchGuard.Failed("TalkAs.Closing", e); }
        }

        static void Closed(WorksTalk __instance)
        {
            // Cleared first and outside the try, so a closed dialogue never stays the Refresh
            // target.
            if (shownBy == __instance) shownBy = null;
            try
            {
                var r = Active;
                if (r == null || r.Controller != __instance) return;
                // Cleared before End, so Active is already empty while OnEnd runs.
                Active = null;
                End(r);
            }
            catch (Exception e) { PatchGuard.Failed("TalkAs.Closed", e); }
        }

        static void End(Run r)
        {
            // A throwing end handler is logged and not rethrown, so the hook that called End
            // carries on.
            try { if (r.OnEnd != null) r.OnEnd(); }
            catch (Exception e) { Log.Warn("talk: an end handler failed: " + e.Message); }
        }

        // Rebuilds the answers of the dialogue shown last.
        static WorksTalk shownBy;
        internal static WorksTalk ShownController { get { return shownBy; } }

        internal static bool Refresh()
        {
            // Returns false when nothing is shown, the controller has no h(), Rebuild was not
            // found, or the rebuild throws.
            var panel = shownBy == null ? null : shownBy.h();
            if (panel == null || Rebuild == null) return false;
            try { Rebuild.Invoke(panel, null); return true; }
            catch (Exception e) { Log.Warn("talk: refreshing answers: " + e.Message); return false; }
        }

        // Lets the answer text handlers relabel an answer row; a failing handler leaves the text as it was.
        static void AnswerRow(int __0, ref string __1)
        {
            var hook = TalkAs.AnswerText;
            // Rows with an index below 1, null text or the literal ::Continue.:: keep their text;
            // handlers get a 0-based Index, so row 1 is Index 0.
            if (!hook.Any || __1 == null || __0 < 1 || __1 == "::Continue.::") return;
            var label = new AnswerLabel { Index = __0 - 1, Text = __1 };
            // Handlers run in snapshot order on one shared label, so each sees the text left by
            // the ones before it.
            var handlers = hook.Snapshot;
            for (int i = 0; i < handlers.Length; i++)
            {
                long started = hook.Starting();
                string before = label.Text;
                // A throwing handler's edits are rolled back to the text it was given, while
                // earlier handlers' edits stay; Done runs for every handler either way.
                try { handlers[i](label); hook.Succeeded(handlers, i); }
                catch (Exception e) { label.Text = before; hook.Failed(handlers, i, e); }
                finally { hook.Done(handlers, i, started); }
            }
            // Written back through ref, so the row is built with the relabelled text.
            __1 = label.Text;
        }

        // Splits runs at \u0002RRGGBB...\u0003 marks into runs of that colour.
        static void RichText(FormattedText __result)
        {
            // A null result, or one without a row list, is left alone.
            var rows = __result == null ? null : RichRows.GetValue(__result) as List<TextRow>;
            if (rows == null) return;
            try
            {
                foreach (var row in rows)
                {
                    var runs = row == null ? null : RowRuns.GetValue(row) as List<TextRun>;
                    if (runs == null || !runs.Any(r => r != null && r.b != null && r.b.IndexOf('\u0002') >= 0)) continue;
                    var cut = new List<TextRun>();
                    foreach (var run in runs)
                    {
                        if (run == null || run.b == null || run.b.IndexOf('\u0002') < 0) { cut.Add(run); continue; }
                        string text = run.b;
                        int i = 0;
                        while (i < text.Length)
                        {
                            int start = text.IndexOf('\u0002', i);
                            if (start < 0) { cut.Add(RichRun(run, text.Substring(i), null)); break; }
                            if (start > i) cut.Add(RichRun(run, text.Substring(i, start - i), null));
                            int end = text.IndexOf('\u0003', start);
                            if (end < 0 || end - start < 7) { cut.Add(RichRun(run, text.Substring(start + 1), null)); break; }
                            string hex = text.Substring(start + 1, 6);
                            // A non-hex character makes Convert throw. The catch then leaves this
                            // row and every later row as they were, while earlier rows stay split.
                            var color = new global::Microsoft.Xna.Framework.Color(
                                Convert.ToInt32(hex.Substring(0, 2), 16),
                                Convert.ToInt32(hex.Substring(2, 2), 16),
                                Convert.ToInt32(hex.Substring(4, 2), 16));
                            cut.Add(RichRun(run, text.Substring(start + 7, end - start - 7), color));
                            i = end + 1;
                        }
                    }
                    // Refilled in place rather than replaced, since the row still holds this same
                    // list object.
                    runs.Clear();
                    runs.AddRange(cut.Where(x => x != null));
                }
            }
            catch (Exception e) { Log.Warn("talk: coloured text: " + e.Message); }
        }

        static TextRun RichRun(TextRun like, string text, global::Microsoft.Xna.Framework.Color? color)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Uncoloured pieces share the original run's style; coloured ones get a new style
            // built from the original's StyleFont string and the colour.
            var style = !color.HasValue ? like.a :
                new RunStyle((string)StyleFont.GetValue(like.a), color.Value);
            return new TextRun(style, text, null);
        }

        internal static void Install(Harmony harmony)
        {
            // Looks up a private static method of TalkHooks by name, so the strings below must
            // match the hook methods exactly.
            var m = new Func<string, HarmonyMethod>(n => new HarmonyMethod(typeof(TalkHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic)));
            var opening = typeof(WorksTalk).GetMethod("n1", Any, null, new[] { typeof(LocalTalk) }, null);
            var closing = typeof(WorksTalk).GetMethod("n2", Any, null, new[] { typeof(LocalGreeting) }, null);
            // Opening runs before the controller's n1 and Opened after it; Closing and Closed
            // bracket n2 the same way.
            harmony.Patch(opening, m("Opening"), m("Opened"), null);
            harmony.Patch(closing, m("Closing"), m("Closed"));
            var o = typeof(WorksTalk).GetMethod("nz", Any, null, Type.EmptyTypes, null);
            harmony.Patch(o, null, m("Shown"));
            var answer = typeof(AnswerRowModel).GetConstructor(Any, null,
                new[] { typeof(int), typeof(string), typeof(int), typeof(bool), typeof(object) }, null);
            // A missing constructor costs only answer relabelling; the other hooks are patched
            // anyway.
            if (answer != null)
                harmony.Patch(answer, m("AnswerRow"));
            else Log.Write("talk: the answer row's constructor wasn't found: no answer marks");
            // The rich text builder, found by its shape.
            var richText = typeof(NamedParties).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(x => x.Name == "a" && x.ReturnType == typeof(FormattedText)
                    && x.GetParameters().Length == 6 && x.GetParameters()[1].ParameterType == typeof(string));
            if (richText != null) harmony.Patch(richText, null, m("RichText"));
            else Log.Write("talk: the rich text builder wasn't found: no coloured text");
            // Answer and Model are resolved in static fields, so this shows whether Choose can
            // answer and whether Opened can read Paused.
            Log.Write("talk: hooks in place (answer " + (Answer != null) + ", model " + (Model != null) + ")");
        }
    }
}
