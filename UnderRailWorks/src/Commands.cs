/*
 * Keeps a registry of named console commands, each owned by a mod or the toolkit, and intercepts
 * console lines so that a registered command runs before the game sees the line. Run passes each
 * line to the Running handlers, which may cancel or rewrite it. It then splits the line into
 * words, looks up the first word and runs the owner's function under that owner's ModScope,
 * printing any text it returns. Execute calls Run first; only an unhandled line goes to the game's
 * sending path, found by reflection, with the thread-static executing flag set so the line cannot
 * loop back through Run. Builtins registers the toolkit's commands once, and those whose help
 * holds "(tests)" stay hidden unless UNDERRAILWORKS_TEST is "1".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Key = Microsoft.Xna.Framework.Input.Keys;
using TVSettings = TimelapseVertigo.Common.Settings;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Console commands added by Works and by mods. A console line is offered
    /// to them first; what none of them handles goes to the game.
    /// </summary>
    public static class Commands
    {
        /// <summary>The lobby the online test hosted last.</summary>
        private static string lastTestLobby;
        /// <summary>
        /// Set the first time works.online runs, so its logging handlers are added to the Online
        /// hooks only once per process rather than on every call.
        /// </summary>
        private static bool onlineTest;

        /// <summary>Guards against a line sent by Execute being handled here again.</summary>
        [ThreadStatic] private static bool executing;

        /// <summary>
        /// One registry entry. Mod is the owner id, compared ignoring case in Add, Remove and
        /// Forget; Name keeps the case it was registered with and is what All and the error text
        /// show.
        /// </summary>
        private sealed class Command
        {
            public string Mod;
            public string Name;
            public string Help;
            public bool Test; // a test run's works commands: not offered to players
            /// <summary>
            /// Gets the parsed words of the line and returns the text to print, or null to print
            /// nothing.
            /// </summary>
            public Func<CommandRun, string> Run;
        }

        /// <summary>
        /// Keyed by command name ignoring case, so "Works.Give" and "works.give" are the same entry
        /// and only one command can hold a name.
        /// </summary>
        private static readonly Dictionary<string, Command> all =
            new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The test commands (Works' own with "(tests)" in their help) exist
        /// only in an automated test run (UNDERRAILWORKS_TEST=1); otherwise
        /// they're neither listed nor answer a line.
        /// </summary>
        private static readonly bool TestRun =
            Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST") == "1";

        /// <summary>Handlers that see every console line before it is run.</summary>
        public static readonly Hook<Action<ConsoleLine>> Running =
            new Hook<Action<ConsoleLine>>("Commands.Running");

        /// <summary>
        /// Looked up once when the class initialises: the public, parameterless instance method "j"
        /// of ci3. CloseConsole invokes it on the current hud.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CloseField = typeof(ci3).GetMethod("j",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
            null, Type.EmptyTypes, null);

        /// <summary>
        /// Reads TestRun, which the static initialiser reads from the environment once, so it
        /// cannot change while the process runs.
        /// </summary>
        internal static bool TestCommandsOn
        {
            get { return TestRun; }
        }
        /// <summary>
        /// A command is usable unless it is a test command in a normal run. For example, works.crp
        /// has "(tests)" in its help, so Test is true; outside a test run All leaves it out and Run
        /// returns false for it, so the game gets the line instead.
        /// </summary>
        private static bool Usable(Command c)
        {
            return !c.Test || TestCommandsOn;
        }

        /// <summary>Add a console command for a mod; the run function gets a
        /// <see cref="CommandRun"/> and returns the text to print, or null.
        /// Names are single words, with no spaces, and "works" names stay the
        /// toolkit's; a bad name is reported as the mod's content error.
        /// Returns whether it was added.</summary>
        public static bool Add(WorksMod mod, string name, string help,
            Func<CommandRun, string> run)
        {
            // An empty name throws ArgumentNullException just as a null one does; these are thrown
            // because they are caller errors, while a bad but present name is only reported.
            if (mod == null) throw new ArgumentNullException("mod");
            if (string.IsNullOrEmpty(name)) throw new ArgumentNullException("name");
            if (run == null) throw new ArgumentNullException("run");
            // Any whitespace character counts, tabs included. Split breaks lines at unquoted
            // whitespace, so such a name could not arrive as a plain first word.
            if (name.Any(char.IsWhiteSpace))
            {
                ModProblems.ContentError(mod.Id,
                    "console command \"" + name + "\": a name has no spaces", true);
                return false;
            }
            // The check ignores case, so "Works.heal" is refused as well. "worksheal" passes,
            // because it is neither "works" nor begins with "works.".
            if (name.Equals("works", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("works.", StringComparison.OrdinalIgnoreCase))
            {
                ModProblems.ContentError(mod.Id,
                    "console command " + name + ": \"works\" names are Works' own (name it after the mod)", true);
                return false;
            }
            // Passes the mod's Id, so the clash check and ownership are keyed by id, not by the
            // WorksMod object.
            return Add(mod.Id, name, help, run);
        }

        /// <summary>For the toolkit's own commands.</summary>
        internal static bool Add(string mod, string name, string help,
            Func<CommandRun, string> run)
        {
            Command existing;
            // A name held by another owner stays with that owner and this call fails. The same
            // owner, with its id in any case, may register the name again: a mod that adds "heal"
            // twice keeps the second function.
            if (all.TryGetValue(name, out existing)
                && !string.Equals(existing.Mod, mod, StringComparison.OrdinalIgnoreCase))
            {
                ModProblems.ContentError(mod, "console command " + name + ": " + existing.Mod
                    + " has a command with that name (" + existing.Mod + "'s stays)", true);
                return false;
            }
            // Replaces any entry the same owner had. Test is true only when the owner is exactly
            // "UnderRailWorks", with case-sensitive ==, and the help contains "(tests)"; a mod's
            // command with "(tests)" in its help is always usable.
            all[name] = new Command { Mod = mod, Name = name, Help = help, Run = run,
                // test runs' commands carry "(tests)" in their help
                Test = mod == "UnderRailWorks" && help != null
                    && help.Contains("(tests)") };
            return true;
        }

        /// <summary>Remove a mod's own console command.</summary>
        public static bool Remove(WorksMod mod, string name)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            Command existing;
            // Returns false, without change, for a null name, an unknown name or a name another
            // owner holds. The owner comparison ignores case, as Add's does.
            if (name == null || !all.TryGetValue(name, out existing)
                || !string.Equals(existing.Mod, mod.Id, StringComparison.OrdinalIgnoreCase))
                return false;
            all.Remove(name);
            return true;
        }

        /// <summary>A mod's console commands all went.</summary>
        internal static void Forget(string mod)
        {
            // The matching keys are copied with ToList before any removal, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (string k in all.Where(kv => string.Equals(kv.Value.Mod, mod,
                StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList())
                all.Remove(k);
        }

        /// <summary>Every usable console command of Works and the mods, by their name.</summary>
        public static IList<ConsoleCommand> All
        {
            get
            {
                // Each call builds a new list. Test commands are filtered out outside test runs,
                // and the rest are sorted by name ignoring case and copied into ConsoleCommand
                // objects holding only name, help and owner, so changing the list does not change
                // the registry.
                return all.Values.Where(Usable).OrderBy(c => c.Name,
                    StringComparer.OrdinalIgnoreCase)
                    .Select(c => new ConsoleCommand { Name = c.Name, Help = c.Help, Mod = c.Mod })
                    .ToList();
            }
        }

        /// <summary>Open the console, as its key does.</summary>
        public static void OpenConsole()
        {
            // With no current hud this does nothing.
            ci3 h = Hud.Current;
            if (h != null) h.k();
        }

        /// <summary>Close the console, as its key does.</summary>
        public static void CloseConsole()
        {
            ci3 h = Hud.Current;
            // Does nothing without a hud; otherwise invokes the method CloseField found at class
            // initialisation.
            if (h != null) CloseField.Invoke(h, null);
        }

        /// <summary>Print a console line.</summary>
        public static void Print(string text)
        {
            // The text goes in as the argument to a fixed "{0}" pattern, not as the pattern
            // itself. Any exception is swallowed, so a printing failure inside Run's try never
            // turns into a reported command error.
            try { bdg.a("{0}", text); } catch { }
        }

        /// <summary>Send a console line: Works' and mods' commands first, otherwise the game's.</summary>
        public static void Execute(string line)
        {
            // Run may rewrite the line through ref, so the game receives the rewritten line; a
            // line Run handled or cancelled is not sent at all.
            if (Run(ref line)) return;

            // Set before the game's path runs, so that if the line comes back into Run, Run
            // returns false at once instead of running Running handlers or commands a second time.
            // The finally clears it on every exit.
            executing = true;
            try
            {
                // the game's own console sending path
                var send = typeof(bdg).GetMethods(System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .First(m => m.Name == "c" && m.GetParameters().Length == 1
                        && m.GetParameters()[0].ParameterType == typeof(string));
                send.Invoke(null, new object[] { line });
            }
            catch (Exception e)
            {
                // A failure is only logged as a warning, not printed to the console; the line is
                // simply dropped.
                Log.Warn("console: " + line + ": " + e.Message);
                return;
            }
            finally { executing = false; }
        }

        /// <summary>Handles a console line first; true means it's handled, false
        /// sends it to the game. Running handlers can cancel the line or rewrite
        /// it. Lines sent by Execute itself are not handled again.
        /// </summary>
        internal static bool Run(ref string line)
        {
            // While Execute is handing a line to the game, this returns false at once so the line
            // reaches the game untouched.
            if (executing) return false;

            // The ConsoleLine is only built when some handler is registered.
            if (Running.Any)
            {
                // Every handler gets the same ConsoleLine object, so a rewrite or cancel by one
                // handler is visible to the handlers that run after it.
                var l = new ConsoleLine { Line = line };
                Running.Run(h => h(l));
                // A cancelled line counts as handled: true is returned, so no command runs and
                // Execute does not send it to the game.
                if (l.Cancelled)
                {
                    Log.Write("console: " + line + ": cancelled by "
                        + (l.CancelledBy == null ? "a" : l.CancelledBy + "'s") + " Commands.Running handler");
                    return true;
                }
                // String != compares contents, so a handler that sets the same text again is not
                // logged as a change. A null line becomes empty, which Split turns into no words,
                // so Run returns false.
                if (l.Line != line)
                {
                    Log.Write("console: " + line + ": changed to " + l.Line + " by a Commands.Running handler");
                    line = l.Line ?? string.Empty;
                }
            }

            // Example: the line works.give "Scrap Metal" 3 splits into works.give, Scrap Metal and
            // 3. The first word is looked up ignoring case.
            List<string> args = Split(line);
            Command c;
            // An empty line, an unknown first word or a test command outside a test run returns
            // false, and the caller hands the line to the game.
            if (args.Count == 0 || !all.TryGetValue(args[0], out c) || !Usable(c)) return false;

            // The command runs under its owner's ModScope. The previous scope is saved and
            // restored in the finally, so a throw or a nested run still leaves the scope as it
            // was.
            string saved = ModScope.Current;
            ModScope.Current = c.Mod;
            try
            {
                // CommandRun gets the name as typed, keeping its case, the remaining words as
                // arguments and the whole, possibly rewritten, line. For the example above that is
                // works.give with arguments Scrap Metal and 3.
                string text = c.Run(new CommandRun(args[0], args.Skip(1).ToArray(), line));
                // A null result prints and logs nothing, but the line still counts as handled.
                if (text != null)
                {
                    Print(text);
                    Log.Write("console: " + line + " -> " + text);
                }
            }
            catch (Exception e)
            {
                // A throwing command gets an error line in the console and a report against its
                // owner, with the full exception in the log. True is still returned, so the game
                // never receives the line as well.
                Print("[error]" + c.Name + " failed: " + e.Message);
                ModErrors.Report(c.Mod, "command " + c.Name, e, true);
                Log.Write("commands: " + c.Name + ": " + e);
            }
            finally { ModScope.Current = saved; }
            return true;
        }

        // words separated by spaces, a space-holding word in quotes
        private static List<string> Split(string line)
        {
            // Quotes toggle a mode in which whitespace is kept inside the word, and the quote
            // characters themselves are dropped. Runs of spaces add no empty words, because had
            // stays false. For example, say "a b" c gives say, a b and c.
            var words = new List<string>();
            var w = new System.Text.StringBuilder();
            bool quoted = false, had = false;
            foreach (char c in line ?? string.Empty)
            {
                // Setting had on a quote keeps an empty quoted word, so say "" gives say and an
                // empty string. An unclosed quote runs to the end: a "b c gives a and b c.
                if (c == '"') { quoted = !quoted; had = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (had) words.Add(w.ToString());
                    w.Clear(); had = false;
                    continue;
                }
                w.Append(c); had = true;
            }
            // Adds the last word when the line does not end in whitespace.
            if (had) words.Add(w.ToString());
            return words;
        }

        /// <summary>Runs once, at startup: registers Works' own commands.</summary>
        internal static void Builtins()
        {
            // Lists what All returns, so test commands appear only in test runs, one line each
            // with the name wrapped in [cmd] tags.
            Add("UnderRailWorks",
                "works",
                "works: every console command Works and the mods added",
                a => string.Join("\n", All.Select(x => "[cmd]" + x.Name + "[/cmd]  "
                    + x.Help + "  (" + x.Mod + ")")));

            Add("UnderRailWorks",
                "works.give",
                "works.give <item path> [count]: into the player's bag",
                a =>
                {
                    // The checks run in order: missing path, then no player, then the count.
                    if (a.Count == 0) return "[error]works.give <item path> [count]";
                    if (World.Player == null) return "[error]no game";
                    int count = 1;
                    // The count defaults to 1. A second word that isn't a whole number, or is 0 or
                    // less, is refused: "0", "-2" and "two" all give the count error.
                    if (a.Count > 1 && (!int.TryParse(a[1], out count) || count <= 0)) return "[error]count: a number above 0";
                    // The reply uses the item's name from Items.Name, or the typed path when that
                    // is null.
                    return World.Player.Inventory.Add(a[0], count, true)
                        ? "gave " + count + " " + (Items.Name(a[0]) ?? a[0])
                        : "[error]no item " + a[0];
                });

            Add("UnderRailWorks",
                "works.spawn",
                "works.spawn <blueprint> [hostile]: next to the player (gone when you leave)",
                a =>
                {
                    if (a.Count == 0) return "[error]works.spawn <blueprint> [hostile]";
                    if (World.Player == null) return "[error]no game";
                    var at = World.Player.Position;
                    // Free tiles within 4 of the player's position, truncated to whole tiles, and
                    // the third one is taken, so the spawn is not right beside the player.
                    var tile = World.FreeTilesNear((int)at.X, (int)at.Y, 4).Skip(2).FirstOrDefault(); // away from the player
                    // Hostile when the second word starts with h in any case, so "hostile", "h"
                    // and "Hi" all count and anything else does not.
                    var npc = World.Spawn(a[0], tile.X, tile.Y,
                        a.Count > 1 && a[1].StartsWith("h", StringComparison.OrdinalIgnoreCase));
                    return npc == null ? "[error]couldn't spawn " + a[0]
                        : "spawned " + npc.Name + " at " + tile.X + "," + tile.Y;
                });

            Add("UnderRailWorks",
                "works.partyrule",
                "works.partyrule <name> <on|off>: (tests) hold one of the party rules on for Works, or let Works' hold go (Party.SetRule: TriggersCountMembers, Safeguards...)",
                a =>
                {
                    PartyRule r;
                    // Names are matched ignoring case. Enum.TryParse also accepts numbers, so "99"
                    // parses but is refused by IsDefined when no rule has that value; the usage
                    // reply lists every rule name.
                    if (a.Count < 2 || !Enum.TryParse(a[0], true, out r) || !Enum.IsDefined(typeof(PartyRule), r))
                        return "works.partyrule <" + string.Join("|", Enum.GetNames(typeof(PartyRule))) + "> <on|off>";
                    // Only exactly "on" holds the rule. Any other second word, "ON" included, lets
                    // Works' hold go, and the reply says off.
                    Party.HoldRule("UnderRailWorks", r, a[1] == "on");
                    return r + " " + (a[1] == "on" ? "on" : "off");
                });

            Add("UnderRailWorks",
                "works.view",
                "works.view: the world view's place and size on screen, the camera's centre and zoom",
                // the world view is the hud's "m_t" or "t" field
                a =>
                 {
                  ci3 screen = Hud.Current;
                  // The field is tried as "m_t" first, then "t", as non-public instance fields of
                  // ci3. The view is null when there is no hud, neither field exists, or its value
                  // isn't an euz.
                  System.Reflection.FieldInfo f = screen == null ? null
                      : (typeof(ci3).GetField("m_t", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                         ?? typeof(ci3).GetField("t", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance));
                  euz view = f == null ? null : f.GetValue(screen) as euz;
                  if (view == null) return "no world view";
                  object at = UnderRailWorks.Internal.UnderrailDropdownScroll.LocationOf(view);
                  // A null camera centre is shown as "?".
                  Microsoft.Xna.Framework.Vector2? centre = Camera.Center;
                  // The player part of the reply is only added while there is a player; the screen
                  // size shows "?" without a hud.
                  return "view at " + UnderRailWorks.Internal.UnderrailDropdownScroll.X(at)
                      + "," + UnderRailWorks.Internal.UnderrailDropdownScroll.Y(at)
                      + " size " + UnderRailWorks.Internal.UnderrailDropdownScroll.W(view.a3())
                      + "x" + UnderRailWorks.Internal.UnderrailDropdownScroll.H(view.a3())
                      + ", centre " + (centre.HasValue ? centre.Value.X + "," + centre.Value.Y : "?")
                      + ", height " + Camera.Height
                      + (World.Player != null ? " (player at " + World.Player.Position.X
                          + "," + World.Player.Position.Y + "," + World.Player.Position.Z
                          + ", opacity " + World.Player.Opacity + ", entity at " + World.Player.Entity.aj() + ")" : string.Empty)
                      + ", box " + Camera.BoxText
                      + ", zoom " + Camera.Zoom
                      + ", screen " + (screen == null ? "?" : (UnderRailWorks.Internal.UnderrailDropdownScroll.W(screen.a3())
                          + "x" + UnderRailWorks.Internal.UnderrailDropdownScroll.H(screen.a3())));
                 });

            Add("UnderRailWorks",
                "works.crp",
                "works.crp: (tests) the combat manager's state",
                a =>
                {
                    // Returns "none" when Combat.Manager is null.
                    crp m = Combat.Manager;
                    if (m == null) return "none";
                    var t = new System.Text.StringBuilder();
                    // every scalar field of the manager, and collections' sizes
                    foreach (System.Reflection.FieldInfo f in typeof(crp).GetFields(
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                    {
                        object v = f.GetValue(m);
                        // Null values, primitives, enums, Guids and fields declared as Nullable
                        // are written as name=value. Any ICollection is written as name#count.
                        // Fields of other types are left out.
                        if (v == null || v.GetType().IsPrimitive || v is Enum || v is Guid
                            || Nullable.GetUnderlyingType(f.FieldType) != null)
                            t.Append(f.Name).Append('=').Append(v == null ? "null" : v.ToString()).Append(' ');
                        else if (v is System.Collections.ICollection)
                            t.Append(f.Name).Append('#').Append(((System.Collections.ICollection)v).Count).Append(' ');
                    }
                    // the turn order and their action and movement points
                    var order = (System.Collections.Generic.List<d4n>)typeof(crp)
                        .GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .First(f => f.FieldType == typeof(System.Collections.Generic.List<d4n>)).GetValue(m);
                    foreach (d4n s in order)
                    {
                        // A turn entry with no fighter, or no character for it, is shown as "?",
                        // followed by the ap and mp values from Combat.
                        amc fgt = Combat.Fighter(s);
                        Character who = fgt == null ? null : Character.Of(fgt.a8());
                        t.Append("| ").Append(who == null ? "?" : who.Name)
                         .Append(" ap ").Append(Combat.Ap(s)).Append(" mp ").Append(Combat.Mp(s));
                    }
                    return t.ToString();
                });

            Add("UnderRailWorks",
                "works.findtext",
                "works.findtext <text>: (tests) controls showing that text, with their parents' types and their middle on screen (pixels)",
                a =>
                {
                    // All arguments are joined with single spaces, so multi-word text works with
                    // or without quotes. The match is a substring ignoring case, and an empty text
                    // matches every control that has text, because IndexOf of an empty string is
                    // 0.
                    string want = string.Join(" ", a);
                    euz screen = UnderRailWorks.Internal.UiPopups.Screen();
                    if (screen == null) return "no screen";
                    System.Collections.Generic.List<string> found = new System.Collections.Generic.List<string>();
                    Action<euz, string> walk = null;
                    // The delegate is declared null first so the anonymous method can call itself
                    // for the children.
                    walk = delegate(euz c, string path)
                    {
                        // The path is built from the type names down from the root, for example
                        // /A/B/C, so a match shows its chain of parents.
                        string p = path + "/" + c.GetType().Name;
                        System.Reflection.PropertyInfo tp = c.GetType().GetProperty("Text", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        // Only a public instance property named Text of type string is read;
                        // controls without one are still walked, just never matched.
                        string text = tp == null || tp.PropertyType != typeof(string) ? null : tp.GetValue(c, null) as string;
                        if (text != null && text.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // The middle is the position plus half the size, using integer
                            // division, before ToScreen maps it. For example, at 100,40 with size
                            // 51x20 the middle is 125,50.
                            Microsoft.Xna.Framework.Point at = c.at();
                            Microsoft.Xna.Framework.Point where = UnderRailWorks.Internal.UiScaleFix.ToScreen(new Microsoft.Xna.Framework.Point(
                                at.X + UnderRailWorks.Internal.UnderrailDropdownScroll.W(c.a3()) / 2,
                                at.Y + UnderRailWorks.Internal.UnderrailDropdownScroll.H(c.a3()) / 2));
                            // Controls for which aw() is false are listed as (hidden), without
                            // coordinates.
                            found.Add(p + " \"" + text + "\"" + (c.aw() ? " at " + where.X + " " + where.Y : " (hidden)"));
                        }
                        // The children are copied with ToList before the recursion walks them.
                        foreach (euz k in c.al().Cast<euz>().ToList()) walk(k, p);
                    };
                    walk(screen, string.Empty);
                    return found.Count + ": " + string.Join(" | ", found.ToArray());
                });

            Add("UnderRailWorks",
                "works.tooltip",
                "works.tooltip: (tests) the tooltip showing now",
                a => UnderRailWorks.Internal.Widgets.TipState());

            Add("UnderRailWorks",
                "works.screenof",
                "works.screenof <name>: (tests) the character's place on screen in pixels (its middle)",
                a =>
                {
                    // The name is all words joined, matched exactly and case-sensitively; the
                    // first such character wins.
                    string name = string.Join(" ", a);
                    Character c = World.Characters.FirstOrDefault(x => x.Name == name);
                    if (c == null) return "no " + name;
                    Microsoft.Xna.Framework.Rectangle? b = c.ScreenBounds;
                    if (b == null) return "not on screen";
                    Microsoft.Xna.Framework.Rectangle r = b.Value;
                    // Same middle calculation as works.findtext, from the character's
                    // ScreenBounds.
                    Microsoft.Xna.Framework.Point at = UnderRailWorks.Internal.UiScaleFix.ToScreen(
                        new Microsoft.Xna.Framework.Point(r.X + r.Width / 2, r.Y + r.Height / 2));
                    return "screen " + name + " " + at.X + " " + at.Y;
                });

            Add("UnderRailWorks",
                "works.screenofid",
                "works.screenofid <id start>: (tests) a door's, container's or character's place on screen in pixels",
                a =>
                {
                    // The id is a prefix. The first match wins, in this order: doors, containers,
                    // characters, then any object in the zone's rooms, so a prefix shared by a
                    // door and a character finds the door.
                    string id = a.Count > 0 ? a[0] : string.Empty;
                    if (id.Length == 0) return "which id?";
                    b0b o = World.Doors.Where(d => d.EntityId.StartsWith(id)).Select(d => d.Entity).FirstOrDefault()
                        ?? World.Containers.Where(c => c.EntityId.StartsWith(id)).Select(c => c.Game.a8()).FirstOrDefault()
                        ?? World.Characters.Where(c => c.Entity != null
                            && c.Entity.qe().ToString().StartsWith(id)).Select(c => c.Entity).FirstOrDefault();
                    if (o == null)
                    {
                        c1a zone = Areas.CurrentZone();
                        // Only reached when the three lists found nothing; rooms that are null or
                        // whose d() is null are skipped.
                        if (zone != null && zone.j() != null)
                            o = zone.j().Where(x => x != null && x.d() != null)
                                .SelectMany(x => x.d()).OfType<b0b>()
                                .FirstOrDefault(x => x.qe().ToString().StartsWith(id));
                    }
                    if (o == null) return "no " + id;
                    Microsoft.Xna.Framework.Rectangle? b = World.ScreenBoundsOf(o);
                    // Without screen bounds, the tile bounds at the object's aj() point, truncated
                    // to whole tiles, are used instead.
                    if (b == null) { var at = o.aj(); b = World.TileBounds(new Microsoft.Xna.Framework.Point((int)at.X, (int)at.Y)); }
                    if (b == null) return "not on screen";
                    Microsoft.Xna.Framework.Rectangle r = b.Value;
                    Microsoft.Xna.Framework.Point p = UnderRailWorks.Internal.UiScaleFix.ToScreen(
                        new Microsoft.Xna.Framework.Point(r.X + r.Width / 2, r.Y + r.Height / 2));
                    return "screen " + id + " " + p.X + " " + p.Y;
                });

            Add("UnderRailWorks",
                "works.usables",
                "works.usables [radius]: (tests) usable objects near the player: id, name, kind, tile",
                a =>
                {
                    int r;
                    // The radius defaults to 12 when it is missing or not a whole number.
                    if (a.Count == 0 || !int.TryParse(a[0], out r)) r = 12;
                    Character player = World.Player;
                    c1a level = Areas.CurrentZone();
                    // Needs a player and a current zone whose j() is not null.
                    if (player == null || level == null || level.j() == null) return "no game";
                    var at = player.Position;
                    var found = new List<string>();
                    foreach (aud room in level.j())
                    {
                        if (room == null || room.d() == null) continue;
                        foreach (b0b o in room.d())
                        {
                            c5x c = o as c5x;
                            bim u = c == null ? null : c.GetAspect<bim>();
                            if (u == null || c.GetAspect<amc>() != null) continue; // characters are left out
                            var p = c.aj();
                            // Distance is |dx| + |dy| from the player's position. With r 12, an
                            // object 7 tiles across and 6 down is 13 away and is skipped.
                            if (Math.Abs(p.X - at.X) + Math.Abs(p.Y - at.Y) > r) continue;
                            found.Add(c.qe().ToString() + " " + c.y8() + " (" + u.GetType().Name + ") @" + (int)p.X + "," + (int)p.Y);
                        }
                    }
                    // The full list goes only to the log; the console reply is just the count.
                    Log.Write("usables: " + string.Join("; ", found.ToArray()));
                    return found.Count + " usables";
                });

            Add("UnderRailWorks",
                "works.newgame",
                "works.newgame: (tests) on the main menu, character creation for a new game (default rules); works.accept <name> starts it",
                a => Session.OpenCharacterCreation(null)
                    ? "character creation"
                    : "not on the main menu");

            Add("UnderRailWorks",
                "works.accept",
                "works.accept <name>: (tests) in character creation, name the character and accept it as it is",
                a =>
                {
                    // Refused unless the current screen is an iw.
                    var s = UnderRailWorks.Internal.UiPopups.Screen() as iw;
                    if (s == null) return "not in character creation";
                    // The name is set first, from all words joined with spaces; with no words the
                    // character keeps its name.
                    if (a.Count > 0) s.g().Name = string.Join(" ", a.ToArray());
                    // Finds amm's non-public instance method "a" taking one cku and calls it on
                    // the screen with (cku)0, then calls z().
                    typeof(amm).GetMethod("a", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null,
                        new Type[] { typeof(cku) }, null).Invoke(s, new object[] { (cku)0 });
                    s.z();
                    return "accepted";
                });

            Add("UnderRailWorks",
                "works.var",
                "works.var <name> [value]: read or write a global variable (saved)",
                a =>
                {
                    // Without a name the usage text comes back.
                    if (a.Count == 0) return "[error]works.var <name> [value]";
                    if (a.Count > 1)
                    {
                        int i;
                        bool b;
                        // The value type is chosen in this order: a whole number is stored as int,
                        // then true or false in any case as bool, and anything else as string. "1"
                        // becomes int 1, "True" becomes bool, and "1.5" stays a string.
                        if (int.TryParse(a[1], out i)) Variables.Global.Set(a[0], i);
                        else if (bool.TryParse(a[1], out b)) Variables.Global.Set(a[0], b);
                        else Variables.Global.Set(a[0], a[1]);
                    }
                    // Reads back through Get<object>, so a set value is echoed and a missing one
                    // shows "(unset)".
                    return a[0] + " = " + (Variables.Global.Get<object>(a[0], null) ?? "(unset)");
                });

            Add("UnderRailWorks",
                "works.config",
                "works.config <mod> [setting] [value]: a mod's settings, one setting, or set it (as Accept in Options -> Works)",
                a => a.Count == 0 ? "works.config <mod> [setting] [value]"
                    : ModConfig.Console(a[0], a.Count > 1 ? a[1] : null,
                        a.Count > 2 ? string.Join(" ", a.Skip(2).ToArray()) : null));

            Add("UnderRailWorks",
                "works.mods",
                "works.mods: the mods and their state",
                a => string.Join("\n", ModLoader.Mods.Select(m =>
                    m.Name + " " + m.VersionText + ": " + (m.Loaded ? "loaded"
                        : m.Enabled ? "not loaded (" + m.Error + ")" : "off")
                    + (m.Failures > 0 ? ", " + m.Failures + " errors" : string.Empty))));

            Add("UnderRailWorks",
                "works.mod",
                "works.mod on|off <mod id>: switch a mod on or off now, with what it requires or what requires it. Refused in a game, so in the console (open only in a game) it always is: switch mods on the main menu's Mods screen; this command is for test runs' main-menu commands",
                a =>
                {
                    // Only lowercase "on" or "off" are accepted.
                    if (a.Count < 2 || (a[0] != "on" && a[0] != "off"))
                        return "works.mod on|off <mod id>";
                    ModInfo m = ModLoader.Find(a[1]);
                    if (m == null) return "[error]no mod " + a[1];
                    var also = new System.Collections.Generic.List<string>();
                    // Returns an error text or null. The also list collects the other mods
                    // switched along with it.
                    string error = a[0] == "on" ? ModLoader.SwitchOn(m.Id, also) : ModLoader.SwitchOff(m.Id, also);
                    return error != null ? "[error]" + m.Id + ": " + error
                        : m.Id + " switched " + a[0]
                            + (also.Count > 0 ? ", with " + string.Join(", ", also.ToArray()) : string.Empty);
                });

            Add("UnderRailWorks",
                "works.drawtrace",
                "works.drawtrace [frames]: the next frames of the world step by step (every layer, who coloured, routed or drew it, post-processing) into drawtrace.txt",
                a => DrawTrace.Start(a.Count > 0 ? int.Parse(a[0]) : 1));

            Add("UnderRailWorks",
                "works.drawstats",
                "works.drawstats: what mods' drawing did since the last call (layers coloured, routed and drawn by mods, tile marks)",
                a => WorldDraw.Stats());

            Add("UnderRailWorks",
                "works.health",
                "works.health: versions, parts that didn't start, patch errors, mods with problems (for bug reports)",
                a =>
                {
                    var lines = new System.Collections.Generic.List<string>();
                    // The first line holds the versions; the second holds the parts that didn't
                    // start, the missing game names and the patch error count.
                    lines.Add("UnderRailWorks " + FixVersion.Shown + ", game " + WorksApi.GameVersion
                        + " (made for " + WorksApi.MadeForGameVersion + "), .NET " + Environment.Version);
                    lines.Add("parts that didn't start: "
                        + (WorksApi.Unavailable.Count == 0 ? "none" : string.Join(", ", WorksApi.Unavailable.ToArray()))
                        + "; game members not found: " + WorksHealth.MissingNames
                        + "; patch errors: " + PatchGuard.Count);
                    // Only mods with an error, a warning or failures are listed. The error wins
                    // over failures, and failures win over the warning.
                    foreach (ModInfo m in ModLoader.Mods.Where(m =>
                        m.Error != null || m.Warning != null || m.Failures > 0))
                        lines.Add(m.Id + " " + m.VersionText + ": " + (m.Error != null
                            ? "not loaded: " + m.Error
                            : m.Failures > 0
                            ? m.Failures + " errors (last: " + m.LastFailure + ")"
                            : "note: " + m.Warning));
                    string s = string.Join("\n", lines.ToArray());
                    Log.Write("health:\n" + s);
                    return s;
                });

            Add("UnderRailWorks", //works.memory: whom an NPC's AI has noticed and how, by name where found, and its target.
                "works.memory",
                "works.memory <name>: whom an NPC's AI has noticed (debugging)",
                a =>
                {
                    // The name is all words joined, compared ignoring case.
                    Character who = a.Count == 0 ? null : World.Characters.FirstOrDefault(x =>
                        string.Equals(x.Name, string.Join(" ", a.ToArray()), StringComparison.OrdinalIgnoreCase));
                    // The bm6 aspect is only looked for when the entity is a c5x; otherwise the
                    // reply is "no such NPC".
                    bm6 m = who == null ? null : who.Entity is c5x ? ((c5x)who.Entity).GetAspect<bm6>() : null;
                    if (m == null) return "no such NPC";
                    var lines = new System.Collections.Generic.List<string>();
                    // One line per entry: the name when e() gives a fighter, or "?", then the Guid
                    // key and the text of a().f(). ", seen now" is added when b() is true and ",
                    // passive" when the fighter's aa().bb() is true.
                    foreach (System.Collections.Generic.KeyValuePair<Guid, blk> e in new bzv(m.y6()).a())
                    {
                        amc other = e.Value == null ? null : e.Value.e();
                        lines.Add((other == null ? "?" : Character.Of(other.a8()).Name)
                            + " [" + e.Key + "]: " + e.Value.a().f()
                            + (e.Value.b() ? ", seen now" : string.Empty)
                            + (other != null && other.aa().bb() ? ", passive" : string.Empty));
                    }
                    Character target = Ai.CurrentTarget(who);
                    // The party's names and entity ids come first, so the Guid keys can be matched
                    // against party members.
                    string result = "party ids: " + string.Join(", ", Party.Members.Select(mmm =>
                            mmm.Name + " " + mmm.EntityId).ToArray())
                        + "; " + who.Name + " remembers "
                        + (lines.Count == 0 ? "nobody" : string.Join("; ", lines.ToArray()))
                        + "; target " + (target == null ? "none" : target.Name);
                    Log.Write(result);
                    return result;
                });

            Add("UnderRailWorks",
                "works.body",
                "works.body <name>: a character's footprint and size (debugging)",
                a =>
                {
                    // Looks only at characters within 100 of the player, and takes the first whose
                    // name contains the first word, ignoring case; later words are not used.
                    Character c = World.Player == null || a.Count == 0 ? null : World.CharactersNear(World.Player.Position, 100f)
                        .FirstOrDefault(x => x.Name != null && x.Name.IndexOf(a[0], StringComparison.OrdinalIgnoreCase) >= 0);
                    if (c == null) return "nobody";
                    b0b o = c.Entity;
                    // footprint: null if unset
                    object foot = typeof(b0b).GetField("z").GetValue(o);
                    string result = c.Name + ": footprint " + (foot == null ? "none" : foot.ToString())
                        + ", size " + o.ai() + ", sheet " + c.HasPlayerSheet
                        + ", state " + typeof(b0b).GetField("j").GetValue(o) + ", in combat " + c.IsInCombat
                        + ", sight " + c.SightRange + ", XP " + c.Xp + ", level " + c.Level;
                    Log.Write(result);
                    return result;
                });

            Add("UnderRailWorks",
                "works.tradebuy",
                "works.tradebuy <item code> [stacks]: in the open barter window, the merchant's item into its offer (tests)",
                a => a.Count < 1 ? "works.tradebuy <item code> [stacks]" : Trade.TestBuy(a[0], a.Count > 1 ? int.Parse(a[1]) : 0));

            Add("UnderRailWorks",
                "works.tradeoffer",
                "works.tradeoffer <item code> [stacks]: your item into your offer (tests)",
                a =>
                {
                    Character p = World.Player;
                    // The item is the first in the player's bag whose Code equals the first word
                    // exactly.
                    Item it = p == null || a.Count < 1 ? null : p.Inventory.Items.FirstOrDefault(x => x.Code == a[0]);
                    try { return it != null && Trade.Offer(it, a.Count > 1 ? int.Parse(a[1]) : 0)
                        ? "offered " + a[0] : "can't offer that"; }
                    catch (Exception ex) { Log.Warn("tradeoffer: " + (ex.InnerException ?? ex)); return "failed"; }
                });

            Add("UnderRailWorks",
                "works.tradeaccept",
                "works.tradeaccept: presses Trade in the open barter window, without the balance check (tests)",
                a => Trade.TestAccept());

            Add("UnderRailWorks",
                "works.charcheck",
                "works.charcheck <file.char> [expansion ids...]: what that character has that a game with only those expansions doesn't",
                a =>
                {
                    // The first word is the file, and the remaining words are the expansion ids
                    // passed to CharacterFileProblems.
                    if (a.Count < 1) return "works.charcheck <file.char> [xpbl xphw]";
                    System.Collections.Generic.IList<string> p =
                        Session.CharacterFileProblems(a[0], a.Skip(1), false);
                    // "fits" when no problems are found; the result also goes to the log.
                    string s = "charcheck " + System.IO.Path.GetFileName(a[0]) + ": "
                        + (p.Count == 0 ? "fits" : string.Join("; ", p.ToArray()));
                    Log.Write(s);
                    return s;
                });

            Add("UnderRailWorks",
                "works.reactions",
                "works.reactions: (tests) NPC AI steps that look at the player, and how often they reacted to another party member",
                a => PartyHooks.ReactionReport());

            Add("UnderRailWorks",
                "works.armorcheck",
                "works.armorcheck: (tests) the game's faction-armour conditions (CAU, Tchortist, not Gray Army) as they answer now, and for the player alone",
                a => PartyHooks.ArmorReport());

            Add("UnderRailWorks", // works.online: Steam / GOG play-together without any mod: host a
                // lobby, join one, list its members and friends hosting, send messages to oneself.
                "works.online",
                "works.online [info|host <n>|members|friends|self <text>|leave]: Steam / GOG play-together (testing)",
                a =>
                {
                    if (!onlineTest)
                    {
                        // Set before the handlers are added, so a second call does not add them
                        // again.
                        onlineTest = true;
                        // the online events of the test go to the log
                        Online.Hosted.Add("UnderRailWorks",
                            l => { lastTestLobby = l.Lobby; Log.Write("online test: hosted " + l.Lobby); });
                        Online.Entered.Add("UnderRailWorks", l => { Log.Write("online test: entered " + l.Lobby + ", host " + l.Owner); });
                        // A message under 100 bytes is also logged as UTF-8 text; longer ones only
                        // by size.
                        Online.Received.Add("UnderRailWorks", m => { Log.Write("online test: received " + m.Data.Length + " bytes from " + m.From
                            + (m.Data.Length < 100 ? ": " + System.Text.Encoding.UTF8.GetString(m.Data) : string.Empty)); });
                        Online.Failed.Add("UnderRailWorks", f => { Log.Write("online test: failed " + f.Step + ": " + f.Reason); });
                    }
                    string r;
                    // With no word the default branch reports the state, and an unknown word falls
                    // there too.
                    switch (a.Count > 0 ? a[0] : "info")
                    {
                        case "host":
                            // The lobby size defaults to 4; a non-number makes int.Parse throw,
                            // which Run prints.
                            r = Online.Host(a.Count > 1 ? int.Parse(a[1]) : 4)
                                ? "making a lobby" : "can't"; break;
                        case "members":
                            r = string.Join(", ", Online.Members().Select(m => m.ToString()).ToArray());
                            break;
                        case "friends":
                            r = "friends hosting: " + string.Join(", ", Online.FriendsHosting()
                                .Select(m => m + " lobby " + m.Lobby).ToArray());
                            break;
                        case "self":
                            r = Online.Send(Online.MyId, System.Text.Encoding.UTF8.GetBytes(
                                a.Count > 1 ? string.Join(" ", a.Skip(1).ToArray()) : "hello"))
                                ? "sent to myself" : "not sent"; break;
                        case "big":
                            // Sends a zero-filled array of the given length, 600000 by default, to
                            // the player's own id.
                            r = Online.Send(Online.MyId, new byte[int.Parse(a.Count > 1 ? a[1] : "600000")])
                                ? "sent a big one to myself" : "not sent"; break;
                        case "leave":
                            Online.Leave(); r = "left"; break;
                        case "join":
                            // Without an id, the lobby from the last Hosted event is used.
                            r = Online.Join(a.Count > 1 ? a[1] : lastTestLobby) ? "joining" : "can't"; break;
                        default:
                            r = Online.Available
                                ? Online.Service + " as " + Online.MyName + " (" + Online.MyId + ")"
                                    + (Online.Lobby == null ? string.Empty
                                        : ", lobby " + Online.Lobby + (Online.IsHosting ? " (hosting)" : string.Empty))
                                : "no store"; break;
                    }
                    // Every result is logged as well as returned.
                    Log.Write(string.Concat("online test: ", r));
                    return r;
                });

            Add("UnderRailWorks",
                "works.export",
                "works.export: export the player character (for a new game's Import)",
                a => World.ExportPlayer() ? "exported"
                    : "[error]no game");

            Add("UnderRailWorks",
                "works.perf",
                "works.perf [seconds]: time each mod's handlers for a while (default 10 s), then list the busiest (also in the log)",
                a =>
                {
                    double seconds = 10, asked;
                    // Parsed in the invariant culture, so "2.5" reads the same in any locale; what
                    // isn't a number keeps the default. Profiler.Start always gets at least 1 second.
                    if (a.Count > 0 && double.TryParse(a[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out asked)) seconds = asked;
                    seconds = Math.Max(1d, seconds);
                    Profiler.Start(seconds);
                    return "profiling for " + seconds + " s";
                });

            Add("UnderRailWorks",
                "works.reload",
                "works.reload: re-reads mods' pictures, texture packs, translations and settings; works.reload <mod id>: also loads its code again; works.reload code: every mod whose DLL changed",
                a =>
                {
                    // "code" in any case is a keyword, not a mod id: every mod whose DLL changed
                    // is queued, and the count is reported.
                    if (a.Count > 0 && a[0].Equals("code", StringComparison.OrdinalIgnoreCase))
                    {
                        int n = ModReloader.RequestChanged();
                        return n == 0 ? "no mod's DLL changed"
                            : n + " mod(s) to reload";
                    }
                    // With a mod id, the reload is requested and null is returned, so nothing is
                    // printed.
                    if (a.Count > 0) { ModReloader.Request(a[0]); return null; }
                    AssetStore.ReloadFiles();
                    Translations.Forget();
                    // The count is the number of ModConfig entries reloaded; each ModSettings is
                    // also read again, but those are not counted.
                    int settings = 0;
                    foreach (ModSettings s in ModSettings.Every) { s.ReadAgain(); }
                    foreach (ModConfig c in ModConfig.All) { c.Reload(); settings++; }
                    return "reloaded pictures and translations, settings of " + settings + " mods";
                });

            Add("UnderRailWorks", // with no owner: the owners with their patch counts, enough to see
                // which mods patch the game; with an owner: its patched methods.
                "works.patches",
                "works.patches [owner]: Harmony patches on the game by owner (Works, each mod), or one owner's patched methods",
                a =>
                {
                    var patches = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                    // Collects one owner and Type.Method pair for every prefix, postfix,
                    // transpiler and finalizer on every patched method, so a method patched twice
                    // by one owner counts twice.
                    foreach (var method in Harmony.GetAllPatchedMethods())
                    {
                        Patches info = Harmony.GetPatchInfo(method);
                        if (info == null) continue;
                        foreach (Patch p in info.Prefixes.Concat(info.Postfixes)
                            .Concat(info.Transpilers).Concat(info.Finalizers))
                            patches.Add(new System.Collections.Generic.KeyValuePair<string, string>(p.owner,
                                method.DeclaringType.Name + "." + method.Name));
                    }
                    // that one owner's patched methods, the owners with counts otherwise
                    string output = a.Count > 0
                        ? string.Join(", ", patches.Where(r => r.Key.EndsWith(a[0],
                            StringComparison.OrdinalIgnoreCase)).Select(r => r.Value).ToArray())
                        : string.Join(", ",
                            patches.GroupBy(r => r.Key).Select(g => g.Key + " " + g.Count()).ToArray());
                    Log.Write("patches: " + output);
                    // The log gets the output even when it is empty; the reply then says "none".
                    return output.Length == 0 ? "none" : output;
                });

            Add("UnderRailWorks",
                "works.dialog",
                "works.dialog <name>: writes an outline of a game dialog (lines, conditions, effects), e.g. works.dialog characters\\cc_jyles",
                a => a.Count == 0 ? "which dialog?"
                    : "written: " + (Dialogs.WriteDescription(a[0]) ?? "no such dialog"));

            Add("UnderRailWorks",
                "works.split",
                "works.split: (tests) the game's own split-stack popup (for comparing Ui.AskNumber)",
                a =>
                {
                    // The console is closed before the popup opens with 10.
                    CloseConsole();
                    UnderRailWorks.Internal.UiPopups.RawSplit(10);
                    return "split";
                });

            Add("UnderRailWorks", //works.saveconfig: bind a game action to a key and save the
                // settings (config.dat) with the game's own writer, as its options screen does.
                "works.saveconfig",
                "works.saveconfig <hotkey> <key>: (tests) binds one of the game's actions to a key and saves the game's settings (config.dat) with the game's own writer, as Accept in its options does",
                a =>
                {
                    cnk st = bpo.GetService<cnk>();
                    // Refused without the cnk service or with fewer than two words.
                    if (st == null || a.Count < 2) return "usage: works.saveconfig Inventory F11";
                    TVSettings.Hotkey h;
                    Key k;
                    // Both names are matched ignoring case.
                    if (!Enum.TryParse(a[0], true, out h) || !Enum.TryParse(a[1], true, out k))
                        return "unknown hotkey or key";
                    ls settings = st.aq1();
                    // Replaces the hotkey's entry in the settings taken from st.aq1(), then passes
                    // the settings to st.arb; the reply shows what Keybinds.GameKey gives for the
                    // hotkey.
                    settings.e().c()[h] = k;
                    st.arb(settings);
                    return "config saved: " + h + " = " + Keybinds.GameKey(a[0]);
                });

            Add("UnderRailWorks", //works.uisize: set the game's interface size as its options
                // screen does: saved, and the interface laid out again.
                "works.uisize",
                "works.uisize <Auto|Classic|Small|Large|Huge>: (tests) sets the game's interface size as the Options screen does (saved, the interface laid out again)",
                a =>
                {
                    cnk st = bpo.GetService<cnk>();
                    TVSettings.UiSize size;
                    // Refused without the service, without a word, or when the word is not a
                    // UiSize name (matched ignoring case).
                    if (st == null || a.Count < 1 || !Enum.TryParse(a[0], true, out size))
                        return "usage: works.uisize Classic";
                    ls settings = st.aq1();
                    // The size is set on the settings and they are passed to st.arb before the
                    // rebuild calls run.
                    settings.b().b(size);
                    st.arb(settings);
                    bl9.b(); // the game's own interface rebuild
                    ps screen = bpo.GetService<ps>(); // as the options screen's own Accept does
                    if (screen != null) screen.anc();
                    return "interface size saved: " + size;
                });

            // The game's code under stable names (GameCode): without arguments the map's
            // version, "check" every name's state, "of X" a scrambled type's stable name,
            // otherwise a type's or member's code in this game's build by its stable name.
            Add("UnderRailWorks",
                "works.gamecode",
                "works.gamecode <name> [member] | of <scrambled type> | check: the game's code under stable names (GameCode)",
                a =>
                {
                    // With no words, the reply is the map version, or "none", plus "(unavailable)"
                    // when GameCode can't be used.
                    if (a.Count == 0)
                        return "map " + (GameCode.MapVersion ?? "none")
                            + (GameCode.Available ? string.Empty : " (unavailable)");
                    if (a[0] == "check") return GameCode.CheckAll();
                    if (a[0] == "of" && a.Count > 1)
                    {
                        // The type is looked up in the assembly that declares cnk, with '/' turned
                        // into '+', the separator Type names use for nested types.
                        Type type = typeof(cnk).Assembly.GetType(a[1].Replace('/', '+'), false);
                        return type == null ? "no such type" : a[1] + " = " + (GameCode.NameOf(type) ?? "?");
                    }
                    if (a.Count > 1)
                    {
                        // A field is tried before a method of the same name.
                        System.Reflection.MemberInfo member = (System.Reflection.MemberInfo)GameCode.Field(a[0], a[1]) ?? GameCode.Method(a[0], a[1]);
                        return member == null ? "not found" : String.Concat(a[0], ".", a[1], " = ",
                            member.DeclaringType.FullName, ".", member.Name, " ", member.ToString());
                    }
                    // One word alone is looked up as a type name.
                    Type t = GameCode.Type(a[0]);
                    return t == null ? "not found" : a[0] + " = " + t.FullName;
                });

            Add("UnderRailWorks",
                "works.content",
                "works.content: writes UnderRailWorks-content.txt (item paths, blueprints, stores...)",
                a =>
                {
                    // The reply is "written: " followed by whatever ContentIndex.Write returns.
                    return "written: " + ContentIndex.Write();
                });
        }
    }
}
