/*
 * Lets mods edit one of the game's dialogs and build new lines and branches for it. DialogPatch
 * wraps the game's own lines and options in StockLine and StockOption. It inserts added options
 * into a line's list at once, but queues their targets in ToLink, because a target may not exist
 * yet. Link must therefore run after every node is built: it wires each target and takes out any
 * option whose target fails. Condition and Outcome hold plain delegates, and WorksCondition and
 * WorksAction hand them to the game's own condition and action types, turning any exception into a
 * logged warning.
 */
namespace UnderRailWorks {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using UnderRailWorks.Internal;
    using ModIds = UnderRailWorks.Internal.ModIds;
    using Log = UnderRailWorks.Internal.Log;

    /// <summary>
    /// Edits to one of the game's dialogs: options added to the lines the game wrote, changes to
    /// those lines and options, and new lines and branches built alongside them.
    /// </summary>
    public sealed class DialogPatch {

        private readonly azm model;
        /// <summary>
        /// Filled on the first read of StockLines and kept after that.
        /// </summary>
        private List<StockLine> lines;

        /// <summary>
        /// Shared by Line, Branch and every NodeMaker made in Insert, so an inserted option can
        /// lead to a node built here.
        /// </summary>
        internal readonly DialogBuilder Builder = new DialogBuilder();
        /// <summary>
        /// Each AddOption and AddOptionGrayed call appends one pair of line name and option, in
        /// call order; nothing in this class reads it back.
        /// </summary>
        internal readonly List<KeyValuePair<string, DialogOption>> Added = new List<KeyValuePair<string, DialogOption>>();
        /// <summary>
        /// Keeps one StockLine per game line, so StockLines, OptionLines and every later wrap hand
        /// back the same instance.
        /// </summary>
        private readonly Dictionary<ad7, StockLine> wrapped = new Dictionary<ad7, StockLine>();
        /// <summary>
        /// Options already inserted whose goTo is not yet wired; Link works through it and then
        /// clears it.
        /// </summary>
        internal readonly List<Pending> ToLink = new List<Pending>();
        /// <summary>
        /// One NodeMaker per back line, built on first use in Insert, so every option added under
        /// the same line shares one resolver and one set of made nodes.
        /// </summary>
        private readonly Dictionary<ad7, Dialogs.NodeMaker> makers = new Dictionary<ad7, Dialogs.NodeMaker>();

        internal DialogPatch(azm model) {
            this.model = model;
        }

        /// <summary>Adds a line wired to its own options, sharing the builder with the rest of the dialog.</summary>
        public DialogLine Line(string id, string text, params Outcome[] effects) {
            // Ids share one case-insensitive namespace with Branch ids, so a repeated id throws
            // ArgumentException.
            return this.Builder.Line(id, text, effects);
        }

        /// <summary>Adds a blind branch, sharing the builder with the rest of the dialog.</summary>
        public DialogBranch Branch(string id) {
            return this.Builder.Branch(id);
        }

        /// <summary>Gives the line an option the game did not write.</summary>
        public DialogPatch AddOption(string atLine, string text, string goTo,
                                     Condition when = null, params Outcome[] effects) {
            // Only records the request and returns this, so calls can be chained; the line name is
            // not checked here.
            this.Added.Add(new KeyValuePair<string, DialogOption>(atLine,
                new DialogOption { Text = text, GoTo = goTo, When = when, Effects = effects }));
            return this;
        }

        /// <summary>
        /// Gives the line an option that shows either way but grays out while its condition is false.
        /// </summary>
        public DialogPatch AddOptionGrayed(string atLine, string text, string goTo,
                                           Condition enabledWhen, params Outcome[] effects) {
            // Sets EnabledWhen rather than When, so the option is never hidden, only grayed out.
            this.Added.Add(new KeyValuePair<string, DialogOption>(atLine,
                new DialogOption { Text = text, GoTo = goTo, EnabledWhen = enabledWhen, Effects = effects }));
            return this;
        }

        /// <summary>The dialog's lines as the game wrote them, one per question.</summary>
        public IList<StockLine> StockLines {
            get {
                // Each game line is wrapped only once; later reads reuse the cached wrappers.
                if (this.lines == null) {
                    this.lines = Dialogs.Questions(this.model).Select(this.Wrap).ToList();
                }
                // Returns a fresh copy, so a caller that adds or removes entries leaves the cache
                // as it was.
                return this.lines.ToList();
            }
        }

        /// <summary>
        /// Unlike StockLines, this also wraps lines that are not in the dialog's question list,
        /// such as the holders returned by OptionsHolders.
        /// </summary>
        internal StockLine Wrap(ad7 q) {
            StockLine line;
            if (!this.wrapped.TryGetValue(q, out line)) { this.wrapped[q] = line = new StockLine(this, q); }
            return line;
        }

        /// <summary>
        /// Inserts an option into a line at a position, and queues its target to be wired once
        /// every target exists.
        /// </summary>
        internal StockOption Insert(StockLine line, int index, DialogOption o, ad7 back) {
            Dialogs.NodeMaker maker;
            // The resolver below maps "@" to the back line itself and "@name" to the first line
            // PickLines matches in this dialog; for any other id it returns null. The multi flag
            // is ignored.
            if (!this.makers.TryGetValue(back, out maker)) {
                this.makers[back] = maker = new Dialogs.NodeMaker(
                    this.Builder, back.b(), back.c(),
                    delegate(string id) {
                        if (id == "@") { return back; }
                        if (id.StartsWith("@")) {
                            bool multi;
                            return Dialogs.PickLines(Dialogs.Questions(this.model), id.Substring(1), out multi).FirstOrDefault();
                        }
                        return null;
                    });
            }
            // The node gets only the text and effects; the target is queued below, and the
            // conditions are applied afterwards through HideWhen and GrayWhen.
            var node = maker.Option(new DialogOption { Text = o.Text, Effects = o.Effects });
            var list = line.Game.a();
            // Clamped into range: with four options, an index of -3 inserts first and an index of
            // 10 inserts at position 4, the end.
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), node);
            // Not wired here, because the target may be a node that has not been built yet.
            this.ToLink.Add(new Pending { Node = node, GoTo = o.GoTo, Back = back, Line = line });
            StockOption result = new StockOption(line, node);
            // Hidden while When is false, so the option shows only while When holds; EnabledWhen
            // grays it in the same inverted way.
            if (o.When != null) { result.HideWhen(Condition.Not(o.When)); }
            if (o.EnabledWhen != null) { result.GrayWhen(Condition.Not(o.EnabledWhen)); }
            return result;
        }

        /// <summary>
        /// Wires each queued option to maker.Node(goTo) for its back line. If that throws, the
        /// option is removed from its line and logged with the mod and dialog names, so no option
        /// is left that leads nowhere. An option with a null goTo is skipped and stays without a
        /// target.
        /// </summary>
        internal void Link(string mod, string dialog) {
            foreach (var p in this.ToLink) {
                if (p.GoTo == null) { continue; }
                try {
                    ((d55)((atr)p.Node)).k().Add(this.makers[p.Back].Node(p.GoTo));
                }
                catch (Exception ex) {
                    p.Line.Game.a().Remove(p.Node);
                    Log.Write("dialogs: " + mod + "'s patch of " + dialog + ": option \""
                            + ((dzc)p.Node).g() + "\" left out: " + ex.Message);
                }
            }
            // Cleared even after failures, so a second call does not wire or remove anything
            // twice.
            this.ToLink.Clear();
        }

        /// <summary>
        /// One queued option: its node, its target id, the line whose maker will resolve the
        /// target, and the line it was inserted into.
        /// </summary>
        internal sealed class Pending {
            public atr Node;
            public string GoTo;
            public ad7 Back;
            public StockLine Line;
        }
    }

    /// <summary>One line the game wrote, and the options under it.</summary>
    public sealed class StockLine {

        internal readonly DialogPatch Patch;
        internal readonly ad7 Game;

        internal StockLine(DialogPatch patch, ad7 game) {
            this.Patch = patch; this.Game = game;
        }

        /// <summary>The name the game gives the line.</summary>
        public string Name {
            get { return ((d55)this.Game).j(); }
        }

        /// <summary>The line's text, as the reader sees it.</summary>
        public string Text {
            // A null text reads as empty, and setting null writes empty.
            get { return ((dzc)this.Game).g() ?? string.Empty; }
            set { ((dzc)this.Game).b(value ?? string.Empty); }
        }

        /// <summary>The line's options in order, the ones the game wrote and the ones added.</summary>
        public IList<StockOption> Options {
            get {
                // Builds new wrappers on every read, over the same list that Insert, Index and
                // Remove change, so the result is a snapshot in the order of the moment.
                return this.Game.a().Select(delegate(atr a) { return new StockOption(this, a); }).ToList();
            }
        }

        /// <summary>The lines that hold this line's options.</summary>
        public IList<StockLine> OptionLines {
            get { return Dialogs.OptionsHolders(this.Game).Select(this.Patch.Wrap).ToList(); }
        }

        /// <summary>
        /// Gives this line an option at a position. Index zero puts it first; a position past the
        /// end puts it last. The text, target and condition work as in DialogPatch.AddOption.
        /// </summary>
        public StockOption InsertOption(int index, string text, string goTo,
                                        Condition when = null, params Outcome[] effects) {
            // Passes this line as back, so a goTo of "@" leads back to this same line.
            return this.Patch.Insert(this, index, new DialogOption { Text = text, GoTo = goTo, When = when, Effects = effects }, this.Game);
        }

        public override string ToString() { return this.Text; }
    }

    /// <summary>One option of a line the game wrote.</summary>
    public sealed class StockOption {

        private readonly StockLine line;
        internal readonly atr Game;

        internal StockOption(StockLine line, atr game) {
            this.line = line; this.Game = game;
        }

        /// <summary>The name the game gives the option.</summary>
        public string Name {
            get { return ((d55)this.Game).j(); }
        }

        /// <summary>The option's text, as the reader sees it.</summary>
        public string Text {
            get { return ((dzc)this.Game).g() ?? string.Empty; }
            set { ((dzc)this.Game).b(value ?? string.Empty); }
        }

        /// <summary>The option's position in its line's order.</summary>
        public int Index {
            // Reads -1 once the option has been removed.
            get { return this.line.Game.a().IndexOf(this.Game); }
            set {
                var list = this.line.Game.a();
                // Does nothing if the option is no longer in its line.
                if (!list.Remove(this.Game)) { return; }
                // The clamp is applied after removal, when the list is one shorter: with three
                // options, setting 5 puts the option at index 2, the end.
                list.Insert(Math.Max(0, Math.Min(value, list.Count)), this.Game);
            }
        }

        /// <summary>
        /// Hides the option while the condition holds, on top of the condition the game gave it.
        /// </summary>
        public StockOption HideWhen(Condition when) {
            if (when == null) { return this; }
            // The game's existing condition is captured now. Calling HideWhen again wraps this
            // result, so every condition must pass for the option to show.
            var old = ((d55)this.Game).i();
            // A null old condition counts as shown. The option is visible only if the game's test
            // passes and the mod's condition is false.
            var mine = new WorksCondition(delegate(bq8 c, bq8 t) { return (old == null || old.cw(c, t)) && !when.Test(); });
            ((d55)this.Game).b(mine);
            return this;
        }

        /// <summary>
        /// Grays the option out while the condition holds, on top of what the game said. The
        /// option stays where it is.
        /// </summary>
        public StockOption GrayWhen(Condition when) {
            if (when == null) { return this; }
            // Takes the game's gray-out condition if there is one, and otherwise the fixed flag
            // from d(), both read at the time of the call.
            var old = this.Game.b();
            var greyed = this.Game.d();
            // Grayed if the game would gray it or the mod's condition holds. For example, with no
            // old condition and d() false, the result follows when alone.
            var mine = new WorksCondition(delegate(bq8 c, bq8 t) { return (old != null ? old.cw(c, t) : greyed) || when.Test(); });
            this.Game.a(mine);
            return this;
        }

        /// <summary>Takes the option out of the dialog. False if it was not there.</summary>
        public bool Remove() { return this.line.Game.a().Remove(this.Game); }

        public override string ToString() { return this.Text; }
    }

    /// <summary>
    /// A condition: true or false, evaluated when the game asks. Conditions are immutable and
    /// consult only runtime state.
    /// </summary>
    public sealed class Condition {

        /// <summary>
        /// Called raw by Not, All, Any and the game adapters, so an exception in a nested check
        /// passes through the outer ones until Holds or WorksCondition catches it.
        /// </summary>
        internal readonly Func<bool> Test;

        private Condition(Func<bool> test) { this.Test = test; }

        /// <summary>A condition that holds exactly when a check holds.</summary>
        public static Condition Code(Func<bool> test) { return new Condition(test); }

        /// <summary>
        /// Whether the condition holds now. A check that throws is false rather than fatal.
        /// </summary>
        public bool Holds() {
            // Catches any exception and reports false, so a failing check reads the same as one
            // that does not hold.
            try { return this.Test(); }
            catch (Exception ex) { Log.Warn("condition: " + ex.Message); return false; }
        }

        /// <summary>True while a mod's own variable is set to the value, false when never set.</summary>
        public static Condition Flag(WorksMod mod, string name, bool value = true) {
            return Flag(ModVariable(mod, name), value);
        }

        /// <summary>True while a mod's own variable is at least the value; never set reads zero.</summary>
        public static Condition AtLeast(WorksMod mod, string name, int value) {
            return AtLeast(ModVariable(mod, name), value);
        }

        /// <summary>The variable's key for a mod: the mod's id and the name.</summary>
        internal static string ModVariable(WorksMod mod, string name) {
            if (mod == null) { throw new ArgumentNullException("mod"); }
            if (string.IsNullOrEmpty(name)) { throw new ArgumentException("no variable name", "name"); }
            // Both mod helpers for conditions and outcomes key their variables through this, so a
            // name is scoped to the mod's id.
            return ModIds.Qualified(mod.Id, name);
        }

        /// <summary>True while the variable is set to the value, false when it was never set.</summary>
        public static Condition Flag(string variable, bool value = true) {
            // An unset variable reads false, so Flag(x, false) holds until x is set to true.
            return new Condition(delegate() { return Variables.Global.Get<bool>(variable, false) == value; });
        }

        /// <summary>True while the variable is at least the value; a variable never set reads zero.</summary>
        public static Condition AtLeast(string variable, int value) {
            // An unset variable reads 0, so AtLeast(x, 0) already holds and AtLeast(x, 1) does
            // not.
            return new Condition(delegate() { return Variables.Global.Get<int>(variable, 0) >= value; });
        }

        /// <summary>True while the variable is set to exactly the value.</summary>
        public static Condition Equals(string variable, string value) {
            // An unset variable reads null, so Equals(x, null) holds until x gets a value.
            return new Condition(delegate() { return Variables.Global.Get<string>(variable, null) == value; });
        }

        /// <summary>True while the quest has the state.</summary>
        public static Condition Quest(string id, QuestState state) {
            return new Condition(delegate() { return Quests.State(id) == state; });
        }

        /// <summary>
        /// The inner condition is tested each time, not once, so the result follows changes in game
        /// state.
        /// </summary>
        public static Condition Not(Condition c) { return new Condition(delegate() { return !c.Test(); }); }

        public static Condition All(params Condition[] c) {
            // Stops at the first false condition, and holds when given no conditions at all.
            return new Condition(delegate() { return c.All(delegate(Condition x) { return x.Test(); }); });
        }

        public static Condition Any(params Condition[] c) {
            // Stops at the first true condition, and is false when given no conditions.
            return new Condition(delegate() { return c.Any(delegate(Condition x) { return x.Test(); }); });
        }
    }

    /// <summary>An effect with no result to return, run by the game when its text plays.</summary>
    public sealed class Outcome {

        /// <summary>
        /// Called by Apply and by WorksAction; only WorksAction catches exceptions.
        /// </summary>
        internal readonly Action Run;

        private Outcome(Action run) { this.Run = run; }

        public static Outcome Code(Action run) { return new Outcome(run); }

        /// <summary>Runs the effect now.</summary>
        public void Apply() { this.Run(); }

        /// <summary>Sets a mod's own flag.</summary>
        public static Outcome SetFlag(WorksMod mod, string name, bool value = true) {
            return SetFlag(Condition.ModVariable(mod, name), value);
        }

        public static Outcome SetInt(WorksMod mod, string name, int value) {
            return SetInt(Condition.ModVariable(mod, name), value);
        }

        /// <summary>Adds to a mod's own counter, reading zero when it was never set.</summary>
        public static Outcome AddInt(WorksMod mod, string name, int amount) {
            return AddInt(Condition.ModVariable(mod, name), amount);
        }

        public static Outcome SetFlag(string variable, bool value = true) {
            return new Outcome(delegate() { Variables.Global.Set(variable, value); });
        }

        public static Outcome SetInt(string variable, int value) {
            return new Outcome(delegate() { Variables.Global.Set(variable, value); });
        }

        public static Outcome AddInt(string variable, int amount) {
            // Reads and then writes, with an unset variable counting as 0: 3 plus 2 stores 5, and
            // unset plus 2 stores 2.
            return new Outcome(delegate() { Variables.Global.Set(variable, Variables.Global.Get<int>(variable, 0) + amount); });
        }

        public static Outcome SetString(string variable, string value) {
            return new Outcome(delegate() { Variables.Global.Set(variable, value); });
        }

        /// <summary>Starts a quest.</summary>
        public static Outcome StartQuest(string id) {
            return new Outcome(delegate() { Quests.Start(id, true); });
        }

        public static Outcome CompleteQuest(string id) {
            return new Outcome(delegate() { Quests.Complete(id, true); });
        }

        public static Outcome FailQuest(string id) {
            return new Outcome(delegate() { Quests.Fail(id, true); });
        }

        /// <summary>Writes a line to the player's log.</summary>
        public static Outcome Log(string text) {
            // Passes a null color.
            return new Outcome(delegate() { Notify.Log(text, default(Microsoft.Xna.Framework.Color?)); });
        }
    }

    /// <summary>
    /// A spoken line with options under it.
    /// </summary>
    public sealed class DialogLine {

        internal readonly string Id;
        internal readonly string Text;
        internal readonly Outcome[] Effects;
        internal readonly List<DialogOption> Options = new List<DialogOption>();
        /// <summary>
        /// Only meaningful when HasNext is set; HasNext tells a Next(null) call apart from no call
        /// at all.
        /// </summary>
        internal string NextId;
        internal bool HasNext;

        internal DialogLine(string id, string text, Outcome[] effects) {
            this.Id = id; this.Text = text; this.Effects = effects;
        }

        public DialogLine Option(string text, string goTo, params Outcome[] then) {
            return this.Option(text, goTo, null, then);
        }

        public DialogLine Option(string text, string goTo, Condition when, params Outcome[] then) {
            this.Options.Add(new DialogOption { Text = text, GoTo = goTo, When = when, Effects = then });
            return this;
        }

        /// <summary>An option that shows either way but is grayed out while the condition is false.</summary>
        public DialogLine OptionGrayed(string text, string goTo, Condition enabledWhen, params Outcome[] then) {
            this.Options.Add(new DialogOption { Text = text, GoTo = goTo, EnabledWhen = enabledWhen, Effects = then });
            return this;
        }

        /// <summary>Where the line leads on without an option.</summary>
        public DialogLine Next(string goTo) { this.NextId = goTo; this.HasNext = true; return this; }
    }

    /// <summary>
    /// When hides the option while it is false; EnabledWhen grays it while it is false. The two are
    /// independent.
    /// </summary>
    internal sealed class DialogOption {
        public string Text;
        public string GoTo;
        public Condition When;
        public Condition EnabledWhen;
        public Outcome[] Effects;
    }

    /// <summary>
    /// A blind node, speaking nothing, leading to the first case in order whose condition holds.
    /// </summary>
    public sealed class DialogBranch {

        internal readonly string Id;
        /// <summary>
        /// Kept in the order added; a null condition marks an Else case.
        /// </summary>
        internal readonly List<KeyValuePair<Condition, string>> Cases = new List<KeyValuePair<Condition, string>>();

        internal DialogBranch(string id) { this.Id = id; }

        public DialogBranch If(Condition when, string goTo) { this.Cases.Add(new KeyValuePair<Condition, string>(when, goTo)); return this; }

        /// <summary>Taken when none of the conditions above held.</summary>
        public DialogBranch Else(string goTo) { this.Cases.Add(new KeyValuePair<Condition, string>(null, goTo)); return this; }
    }

    /// <summary>
    /// Builds a dialog tree. The first node added is where the dialog starts.
    /// </summary>
    public sealed class DialogBuilder {

        /// <summary>
        /// Set by the first Add unless Start was called earlier; Start overwrites it later and does
        /// not check that the id exists.
        /// </summary>
        internal string StartId;
        /// <summary>
        /// Ids are compared without regard to case, so "Intro" and "intro" count as the same node.
        /// </summary>
        internal readonly Dictionary<string, object> Nodes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True unless Cancellable(false) is called.
        /// </summary>
        internal bool CanCancel = true;

        internal DialogBuilder() { }

        /// <summary>Adds a line.</summary>
        public DialogLine Line(string id, string text, params Outcome[] effects) {
            var line = new DialogLine(id, text, effects);
            Add(id, line);
            return line;
        }

        /// <summary>Adds a blind branch that speaks nothing.</summary>
        public DialogBranch Branch(string id) {
            var branch = new DialogBranch(id);
            Add(id, branch);
            return branch;
        }

        /// <summary>Makes a line or branch the start, overriding first-added.</summary>
        public DialogBuilder Start(string id) { StartId = id; return this; }

        /// <summary>Whether the reader may cancel the dialog.</summary>
        public DialogBuilder Cancellable(bool value) { this.CanCancel = value; return this; }

        private void Add(string id, object node) {
            // Checked before storing, so a duplicate id leaves the first node and the start as
            // they were.
            if (this.Nodes.ContainsKey(id)) { throw new ArgumentException("two dialog nodes named " + id); }
            this.Nodes[id] = node;
            if (this.StartId == null) { this.StartId = id; }
        }
    }

    /// <summary>A living dialog and the character it is held with.</summary>
    public sealed class DialogInfo {

        internal DialogInfo() { }

        /// <summary>The dialog's name.</summary>
        public string Name { get; internal set; }

        /// <summary>The character the dialog is held with.</summary>
        public Character With { get; internal set; }
    }

    /// <summary>
    /// A condition in the game's own kind, answered per call with the context it hands over.
    /// </summary>
    internal sealed class WorksCondition : dnh {

        private readonly Func<bq8, bq8, bool> test;

        /// <summary>
        /// Both arguments the game passes are ignored; the result depends only on the condition.
        /// </summary>
        public WorksCondition(Condition condition) { this.test = delegate(bq8 c, bq8 t) { return condition.Test(); }; }
        public WorksCondition(Func<bq8, bq8, bool> test) { this.test = test; }

        public override bool cw(bq8 context, bq8 temp) {
            // Any exception is logged and read as false.
            try { return this.test(context, temp); }
            catch (Exception ex) { Log.Warn("dialogs: a condition failed: " + ex.Message); return false; }
        }
    }

    /// <summary>
    /// An effect run as the game's own kind of action. A failing effect is logged and the
    /// action still reports success.
    /// </summary>
    internal sealed class WorksAction : esc {

        private readonly Outcome effect;

        public WorksAction(Outcome effect) { this.effect = effect; }

        /// <summary>
        /// Always reports 1, even when the effect threw.
        /// </summary>
        public override int d5(bq8 context, bq8 temp) {
            try { this.effect.Run(); }
            catch (Exception ex) { Log.Warn("dialogs: an effect failed: " + ex.Message); }
            return 1;
        }
    }
}
