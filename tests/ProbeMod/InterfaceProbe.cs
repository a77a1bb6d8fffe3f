/*
 * A test mod for the interface: it works the game as a player does, through FNA's mouse and
 * keyboard (the stand-in device) and Works' API, and answers with what it sees: iface.click <text>
 * presses the left button on the control showing that text (down a frame, then up), iface.key
 * <key> taps a key, and the other commands ask the API. iface.seen lists the events heard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

/// <summary>
/// Start registers the probe's handlers with the Works API and defines the iface.* console
/// commands. Handlers append lines to the shared seen list, which only iface.seen prints. Commands
/// drive input in two ways: they set FNA's Keyboard and Mouse states directly, or they queue mouse
/// states through ProbeMouse, which the Update handler applies one per frame. A key set with keyUp
/// true is emptied on the next update. Several commands come in pairs that share static fields: one
/// builds or starts something (iface.type, iface.follow, iface.widgets, iface.window) and a later
/// one reads what the first left there (iface.typing, iface.followed, iface.widgetcheck,
/// iface.windowat), usually after some frames have passed.
/// </summary>
public static class InterfaceProbe
{
    /// <summary>
    /// Kept in the order the handlers fired. It is never cleared, so it holds everything since
    /// Start.
    /// </summary>
    static readonly List<string> seen = new List<string>();
    /// <summary>
    /// Set when the main menu is built; iface.list adds its list under this root, so the main menu
    /// must have been created first.
    /// </summary>
    static UiElement menu;
    static UiList list;
    /// <summary>
    /// keyUp marks a key set by a command so the next update empties the keyboard. highlight is
    /// what the Highlight.Request callback returns. outlined is the last HasOutline seen while a
    /// player layer was drawn.
    /// </summary>
    static bool keyUp, highlight, outlined;
    static UiTextBox box;
    /// <summary>
    /// The line from the latest LineShown event; iface.option picks from its options and
    /// iface.override clears it to see whether a new line arrives.
    /// </summary>
    static TalkLine shown;
    // The widgets the mouse works.
    static UiTickBox tick;
    static UiSlider slider;
    static UiChoice choice;
    static UiElement button, dragged, slotted;
    static UiWindow window;
    /// <summary>
    /// The window's position when the drag was queued, before it plays out. iface.windowat
    /// subtracts it from the current position.
    /// </summary>
    static Point opened;

    // A click on the element's middle: the mouse there, down, up.
    static void Press(UiElement e)
    {
        // Three queued states at the centre: up, down, up. The first moves the mouse over the
        // element without pressing. For bounds at 10,100 sized 80x20, all three land on 50,110.
        var b = e.Bounds;
        foreach (var down in new[] { false, true, false })
            ProbeMouse.Then(b.X + b.Width / 2, b.Y + b.Height / 2, down);
    }

    // Pressed at x across the element's middle, moved to x2 in two steps, let go.
    static void Drag(UiElement e, int x, int x2)
    {
        // Every point is on the vertical middle, with x offsets taken from the left edge. Example:
        // x 2 and x2 198 give the states 2, 2 (down), 100, 198, then 198 (up).
        var b = e.Bounds;
        var y = b.Y + b.Height / 2;
        ProbeMouse.Then(b.X + x, y, false);
        ProbeMouse.Then(b.X + x, y, true);
        ProbeMouse.Then(b.X + (x + x2) / 2, y, true);
        ProbeMouse.Then(b.X + x2, y, true);
        ProbeMouse.Then(b.X + x2, y, false);
    }


    /// <summary>
    /// Returns null when no character has that name.
    /// </summary>
    static Character Named(string name) { return World.Characters.FirstOrDefault(c => c.Name == name); }

    /// <summary>
    /// Only registers handlers and commands; no command body runs until it is typed at the console.
    /// </summary>
    public static void Start(WorksMod mod)
    {
        MainMenu.Created.Add(mod, b => menu = b.Root);
        LoadGameScreen.Created.Add(mod, b => seen.Add("load screen (in game " + b.InGame + ")"));
        SaveGameScreen.Created.Add(mod, b => seen.Add("save screen"));
        CreditsScreen.Created.Add(mod, b => seen.Add("credits screen"));
        GameEvents.Saved.Add(mod, w => seen.Add("saved"));
        GameEvents.GameLoaded.Add(mod, g => seen.Add("loaded"));
        OptionsScreen.Created.Add(mod, b => seen.Add("options screen"));
        Windows.Opened.Add(mod, w => seen.Add("opened " + w.Window.Kind));
        EscapeMenu.AddButton(mod, "Probe Row", () => seen.Add("escape row clicked"), EscapeMenu.GameButton.Load);
        EscapeMenu.AddModAction(mod, "Probe Action", () => seen.Add("escape action clicked"));
        // The mouse takes one state a frame, after the game's; a key goes up once the game saw it down.
        GameEvents.Update.Add(mod, u =>
        {
            // Runs every update, so queued mouse states are used up one per frame until the queue
            // is empty.
            ProbeMouse.Frame();
            if (keyUp) Keyboard.SetState(new KeyboardState());
            // Reset every frame, so only one update empties the keyboard per key set.
            keyUp = false;
        });

        // The highlight stays asked for while the flag is true: iface.hold sets it and iface.type
        // clears it.
        Highlight.Request(mod, () => highlight);
        // Looks only at layers whose entity is a player character. outlined keeps the last value
        // seen until such a layer is drawn again.
        WorldDraw.LayerDrawing.Add(mod, r => { var c = r.Layer.Entity.Character; if (c != null && c.IsPlayer) outlined = r.Layer.Owner.HasOutline; });
        Commands.Add(mod, "iface.hold", "iface.hold: K held, the mouse on the world view's middle, the wheel turned up a step; the highlight asked for", a =>
        {
            // The view's at() and a3() give the corner and the extent whose c and d halves make
            // the middle used below.
            var view = ((dka)bpo.GetService<ps>()).akw();
            var at = view.at();
            var size = view.a3();
            // Read before the highlight flag is set, so it reports the outline from before this
            // command.
            var outline = "outlined before " + outlined;
            Keyboard.SetState(new KeyboardState(Keys.K));
            // Wheel value 120 with every button released. Example: a view at 0,0 with extent 1280
            // by 720 puts the mouse on 640,360.
            Mouse.SetState(new MouseState(at.X + size.c / 2, at.Y + size.d / 2, 120, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            highlight = true;
            // The zoom is read now, before the game has processed the wheel. iface.held reads it
            // again afterwards.
            return outline + ", zoom " + Camera.Zoom + ", mouse to " + (at.X + size.c / 2) + "," + (at.Y + size.d / 2);
        });
        // Meant to run a frame after iface.hold, once Input has picked up the states set there.
        Commands.Add(mod, "iface.held", "iface.held: the keys and mouse as Input reads them, the zoom and the player's outline", a =>
            "K down " + Input.Down(Keys.K) + " pressed " + Input.Pressed(Keys.K) + ", mouse " + Input.Mouse.X + "," + Input.Mouse.Y
            + ", zoom " + Camera.Zoom + ", outlined " + outlined + ", highlight " + Highlight.IsOn);
        Commands.Add(mod, "iface.type", "iface.type: K let go, a text box on the HUD focused and T typed", a =>
        {
            highlight = false;
            // Read before the box exists and is focused, to compare with iface.typing later.
            var was = Input.Typing;
            box = Ui.TextBox(100);
            Ui.Add(Hud.Root, box, 10, 10);
            box.Focus();
            Keyboard.SetState(new KeyboardState(Keys.T));
            // T stays down for one update, then the Update handler empties the keyboard.
            keyUp = true;
            return "typing before " + was;
        });
        Commands.Add(mod, "iface.typing", "iface.typing: whether Input says a text box has focus; the box taken away", a =>
        {
            // Read before the box is removed, because removing it can take the focus away.
            var typing = Input.Typing;
            Ui.Remove(box);
            return "typing " + typing;
        });
        Commands.Add(mod, "iface.follow", "iface.follow: the camera follows the guard, who then steps to 5,6", a =>
        {
            var guard = Named("Guard");
            // The camera follows the guard before he moves, so iface.followed can check that it
            // tracked the teleport.
            Camera.Follow(guard);
            guard.TeleportTo(5, 6);
            return "following";
        });
        Commands.Add(mod, "iface.followed", "iface.followed: where the camera is and the guard is", a =>
        {
            var guard = Named("Guard");
            // Center is nullable and read with Value. It is taken before Follow(null) stops the
            // following.
            var at = Camera.Center.Value;
            Camera.Follow(null);
            return "camera at " + at.X + "," + at.Y + ", guard at " + guard.Position.X + "," + guard.Position.Y;
        });
        Monitors.ViewChanged.Add(mod, v => seen.Add("monitor " + (v.Started ? "opened" : "closed") + " for " + v.Character.Name));
        Commands.Add(mod, "iface.monitor", "iface.monitor: the yard's monitor shown to the player", a =>
            "monitor shown " + World.ObjectIds.Select(World.ObjectById).Count(o => o != null && Monitors.Show(o)));
        Commands.Add(mod, "iface.monitorclose", "iface.monitorclose: the monitor's window closed", a => { Monitors.Close(); return "monitor closed"; });
        Commands.Add(mod, "iface.click", "iface.click <text>: press the middle of the control showing that text", a =>
        {
            // The arguments are joined with spaces, so text made of several words still matches.
            var want = string.Join(" ", a);
            return ProbeMouse.Click(want) ? "clicked " + want : "no " + want;
        });
        Commands.Add(mod, "iface.key", "iface.key <key>", a =>
        {
            // Enum.Parse needs the exact Keys member name and throws on any other text.
            Keyboard.SetState(new KeyboardState((Keys)Enum.Parse(typeof(Keys), a[0])));
            keyUp = true;
            return "key " + a[0];
        });
        Commands.Add(mod, "iface.list", "iface.list: a list of three rows on the main menu; the mouse on its second row", a =>
        {
            list = Ui.List(200, 100, 20);
            list.Items = new List<string> { "first", "second", "third" };
            Ui.Add(menu, list.View, 500, 100);
            var b = list.View.Bounds;
            // The click lands 20 right of and 32 below the list's top-left corner, which the help
            // text places on the second row. iface.listcheck reads the result.
            ProbeMouse.Click(b.X + 20, b.Y + 2 + 30);
            return "list";
        });
        Commands.Add(mod, "iface.listcheck", "iface.listcheck", a => "hot=" + Ui.IsHot(list.View) + " list=" + list.Selection);
        // The dialog's answer is only logged by the callback; the command prints what Ask returns.
        Commands.Add(mod, "iface.ask", "iface.ask", a => "ask " + Ui.Ask(mod, "Your name?", "Bob", t => seen.Add("asked " + t)));
        Commands.Add(mod, "iface.asknumber", "iface.asknumber", a => "asknumber " + Ui.AskNumber(mod, "How many?", 1, 10, 4, n => seen.Add("number " + n)));
        // Each Open result is printed in order: inventory, notes, character sheet.
        Commands.Add(mod, "iface.windows", "iface.windows: open the inventory, the notes and the character sheet", a =>
            "open " + Windows.Open(Window.Inventory) + " " + Windows.Open(Window.Notes) + " " + Windows.Open(Window.CharacterSheet));
        Commands.Add(mod, "iface.openwindows", "iface.openwindows", a => "windows: " + string.Join(",", Windows.OpenWindows.Select(w => w.Kind)));
        Commands.Add(mod, "iface.camera", "iface.camera: centre on (3,4), then on the guard; the tile's size and a tile mark's", a =>
        {
            // Taken before the camera moves, so only the tile's size is used.
            var mark = World.TileBounds(new Point(3, 4)).Value;
            Camera.Center = new Vector2(3, 4);
            // A copy of the nullable centre right after it was set, printed next to the centre
            // after CenterOn.
            var first = Camera.Center;
            var guard = Named("Guard");
            Camera.CenterOn(guard);
            return "camera " + first.Value.X + "," + first.Value.Y + " then " + Camera.Center.Value.X + "," + Camera.Center.Value.Y
                + " guard " + guard.Position.X + "," + guard.Position.Y + ", tile " + Camera.TileWidth + "x" + Camera.TileHeight + ", mark " + mark.Width + "x" + mark.Height;
        });
        Commands.Add(mod, "iface.talk", "iface.talk: the player beside the guard talks to him", a =>
        {
            var guard = Named("Guard");
            // The player is placed one tile west of the guard on the same row; the casts drop any
            // fractional part of his position.
            World.Player.TeleportTo((int)guard.Position.X - 1, (int)guard.Position.Y);
            return "talk " + TalkAs.Talk(World.Player, guard, l => { }, () => seen.Add("talk ended"));
        });
        Commands.Add(mod, "iface.talkstate", "iface.talkstate", a => "open=" + TalkAs.IsOpen + " shown=" + TalkAs.IsShown + " hud=" + Hud.Visible);
        Commands.Add(mod, "iface.close", "iface.close: close the talk shown", a => "closed " + TalkAs.CloseShown());
        Commands.Add(mod, "iface.closeas", "iface.closeas: the player, still beside the guard, talks to him and the mod closes it", a =>
        {
            // Closed in the same command, so IsOpen on the next line shows the state right after
            // Close.
            var talk = TalkAs.Talk(World.Player, Named("Guard"), l => { }, () => seen.Add("closed talk ended"));
            TalkAs.Close();
            return "talk " + talk + ", closed open=" + TalkAs.IsOpen;
        });
        // Registers the probe's own dialog "chat": one line named "hi" with a single option whose
        // target is null.
        Dialogs.Add(mod, "chat", b => b.Line("hi", "Hello from the probe.").Option("Bye.", null));
        Dialogs.Started.Add(mod, d => seen.Add("dialog started " + d.Name));
        Dialogs.Ended.Add(mod, d => seen.Add("dialog ended " + d.Name));
        // Options are joined with "/" inside brackets, so the log shows each line together with
        // its choices.
        Dialogs.LineShown.Add(mod, l => seen.Add("line " + l.Text + " [" + string.Join("/", l.Options.Select(o => o.Text)) + "]"));
        Commands.Add(mod, "iface.dialog", "iface.dialog: the guard's talk of the probe's own", a => "dialog " + Dialogs.Start(Named("Guard"), "chat"));
        Commands.Add(mod, "iface.quest", "iface.quest: a quest of the probe's started and completed, and a text of its own", a =>
        {
            var id = Quests.Add(mod, "find_probe", "Probe", "Find the probe.");
            Quests.Start(id, false);
            var was = Quests.State(id);
            Quests.Complete(id, false);
            Text.Set(mod, "ui", "probe_word", "Probe word");
            return "quest " + was + " then " + Quests.State(id) + ", text " + Text.Get("ui/probe_word");
        });
        // The guard's stock line and option reworded, and an option of the probe's under his greeting.
        Dialogs.Patch(mod, "characters/guard", p =>
        {
            // First throws if the guard's stock dialog has no line named "greet" or no option with
            // exactly that text.
            var greet = p.StockLines.First(l => l.Name == "greet");
            greet.Text = "Halt, probe.";
            greet.Options.First(o => o.Text == "Nothing. Bye.").Text = "Nothing. Farewell.";
            // A new line "probed" whose outcome logs "probe outcome"; the next step adds an option
            // under "greet" that leads to it.
            p.Line("probed", "So you found the probe.", Outcome.Code(() => seen.Add("probe outcome")));
            p.AddOption("greet", "Show the probe.", "probed");
        });
        // A second LineShown handler that keeps the line itself for iface.option and
        // iface.override.
        Dialogs.LineShown.Add(mod, l => shown = l);
        Dialogs.Starting.Add(mod, s => seen.Add("starting " + s.Name + " with " + (s.With == null ? "nobody" : s.With.Name)));
        Commands.Add(mod, "iface.patched", "iface.patched: the player talks to the guard, his patched greeting heard", a =>
        {
            var guard = Named("Guard");
            World.Player.TeleportTo((int)guard.Position.X - 1, (int)guard.Position.Y);
            return "talk " + TalkAs.Talk(World.Player, guard, l => { }, () => seen.Add("talk ended"));
        });
        Commands.Add(mod, "iface.option", "iface.option <text>: the option of the talk shown with that text chosen", a =>
        {
            var line = shown;
            // The arguments joined with spaces must equal an option's text exactly. With no line
            // shown or no match the command prints "chose False" without calling Choose.
            var option = line == null ? null : line.Options.FirstOrDefault(o => o.Text == string.Join(" ", a));
            return "chose " + (option != null && TalkAs.Choose(option.Index));
        });
        Commands.Add(mod, "iface.override", "iface.override: the probe's talk stands in for the guard's own, then is taken off", a =>
        {
            var guard = Named("Guard");
            // Any talk on screen is closed first, and shown is cleared so the printed line can
            // only come from StartOwn.
            TalkAs.CloseShown();
            Dialogs.Override(mod, guard, "chat");
            shown = null;
            var started = Dialogs.StartOwn(guard) + ", line " + (shown == null ? "none" : shown.Text);
            TalkAs.CloseShown();
            // Passing null takes the override off, so the guard's own talk returns.
            Dialogs.Override(mod, guard, null);
            return "override " + started;
        });
        Quests.Changed.Add(mod, c => seen.Add("quest " + c.Quest + " " + c.Before + "->" + c.State));
        Commands.Add(mod, "iface.quests", "iface.quests: a quest failed, one advanced to the next", a =>
        {
            // Ids in order: ids[0] is failed and ids[1] is advanced into ids[2], which is never
            // started directly.
            var ids = new[] { "probe_fail", "probe_one", "probe_two" }.Select(q => Quests.Add(mod, q, "Probe", "A probe quest.")).ToList();
            Quests.Start(ids[0], false);
            Quests.Start(ids[1], false);
            var failed = Quests.Fail(ids[0], false);
            Quests.Advance(ids[1], ids[2], false);
            return "failed " + failed + " " + Quests.State(ids[0]) + ", advanced " + Quests.State(ids[1]) + " " + Quests.State(ids[2]);
        });
        Notify.FeedLineAdded.Add(mod, f => seen.Add("feed " + string.Join(",", f.Line.Feeds) + ": " + f.Line.Text));
        Commands.Add(mod, "iface.notify", "iface.notify: a log line, words over the player, a feed line, and a combat line the game posts", a =>
        {
            Notify.Log("Probe log.");
            Notify.OverPlayer("Probe over.");
            var line = new FeedLine { Feeds = new[] { "Combat" } };
            line.Rows.Add(new List<FeedRun> { new FeedRun("Probe feed.", Color.White) });
            var added = Notify.AddFeedLine(line);
            Combat.Log("Probe combat.", null, World.Player);
            // Reads the non-public instance field "feeds" by reflection to count the lines kept
            // under Chat and Combat. The name and type must match, or GetField returns null and
            // the call throws.
            var feeds = (Dictionary<string, List<ecs>>)typeof(a96).GetField("feeds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bpo.GetService<aha>());
            return "feed added " + added + ", chat " + feeds["Chat"].Count + " combat " + feeds["Combat"].Count
                + ", over the player " + bmj.b.Count(f => f.Value is d53);
        });
        // The handler indexes Args["n"], so it expects the caller to pass an "n" entry;
        // iface.script passes 2.
        Scripts.Add(mod, "probe_script", c => seen.Add("script " + c.Name + " by " + c.Initiator.Name + " on " + c.Target.Name + " n=" + c.Args["n"]));
        Commands.Add(mod, "iface.script", "iface.script: the probe's script run on the guard", a =>
            "script " + Scripts.Exists("probe_script") + " " + Scripts.Run("probe_script", World.Player, Named("Guard"), new Dictionary<string, object> { { "n", 2 } })
            + ", none " + Scripts.Run("probe_none", World.Player, null));
        Commands.Add(mod, "iface.pack", "iface.pack: the text the mod's content pack gives", a => "pack text: " + Text.Get("ui/pack_greeting"));
        // Added once at Start, so iface.widgets, iface.slotclick and iface.widgetcheck all share
        // the same slot.
        var slot = EquipmentSlots.Add(mod, "charm", "Charm");
        Commands.Add(mod, "iface.widgets", "iface.widgets: a button, a tick box, a text box, a slider, a choice, an item cell holding a knife and a draggable square on the HUD; the mouse works them", a =>
        {
            var root = Hud.Root;
            button = Ui.Button("Probe Button", () => seen.Add("button clicked"));
            Ui.Add(root, button, 10, 100);
            tick = Ui.TickBox(false);
            Ui.Add(root, tick, 10, 150);
            box = Ui.TextBox(100);
            Ui.Add(root, box, 10, 200);
            box.Changed.Add(mod, t => seen.Add("typed " + t.Text));
            slider = Ui.Slider(200, 0, 10, 0);
            Ui.Add(root, slider.View, 10, 250);
            slider.Changed.Add(mod, c => seen.Add("slid " + slider.Value));
            choice = Ui.Choice(150, new List<string> { "red", "green", "blue" });
            Ui.Add(root, choice.View, 10, 300);
            choice.Changed.Add(mod, c => seen.Add("chose " + c.Index));
            dragged = Ui.Custom(40, 40, c => c.Fill(c.Bounds, Color.Orange));
            Ui.Add(root, dragged, 300, 100);
            Ui.Draggable(dragged).Moved.Add(mod, m => seen.Add("dragged"));
            // Null when the player carries no knife.
            var knife = World.Player.Inventory.Items.FirstOrDefault(i => i.Name == "Knife");
            slotted = Ui.ItemSlot(slot, World.Player);
            Ui.Add(root, slotted, 300, 200);
            // The clicks go into the queue in this order and play one state a frame. The box is
            // pressed last, so it ends up with the focus that iface.typeinto relies on.
            Press(button);
            Press(tick);
            // Drags from 2 pixels inside the left end to 2 inside the right end, across the whole
            // track.
            Drag(slider.View, 2, slider.View.Width - 2);
            Press(choice.View);
            // Moves the square 100 pixels right, from 20 to 120 on its middle row.
            Drag(dragged, 20, 120);
            Press(box);
            // Put is called now, while the queued mouse states are still waiting to play.
            return "widgets, slot put " + slot.Put(World.Player, knife);
        });
        Commands.Add(mod, "iface.typeinto", "iface.typeinto: A typed into the focused box, then a click on the square takes the focus away", a =>
        {
            // A goes down while the box is still focused, and the click on the square is queued
            // behind it. Typing is read at once, before that click is applied.
            Keyboard.SetState(new KeyboardState(Keys.A));
            keyUp = true;
            Press(dragged);
            return "typing " + Input.Typing;
        });
        Commands.Add(mod, "iface.slotclick", "iface.slotclick: Control held and the item cell clicked, which sends its item back to the bag", a =>
        {
            // Read before the click, so it shows what the cell held before being sent back.
            var held = slot.Get(World.Player);
            // keyUp is not set, so Control stays down until iface.widgetcheck empties the
            // keyboard.
            Keyboard.SetState(new KeyboardState(Keys.LeftControl));
            Press(slotted);
            return "slot held " + (held == null ? "nothing" : held.Name);
        });
        Commands.Add(mod, "iface.widgetcheck", "iface.widgetcheck: what the widgets hold; they are taken away", a =>
        {
            // Lets go of the Control that iface.slotclick left held.
            Keyboard.SetState(new KeyboardState());
            var said = "ticked " + tick.Checked + ", box " + box.Text + ", slider " + slider.Value + ", choice " + choice.Index
                + ", square at " + dragged.X + "," + dragged.Y + ", slot " + (slot.Get(World.Player) == null ? "empty" : slot.Get(World.Player).Name)
                + ", knives in the bag " + World.Player.Inventory.Items.Count(i => i.Name == "Knife");
            // Every widget made by iface.widgets is removed, so that command must run again before
            // these fields are used once more.
            foreach (var e in new[] { button, tick, box, slider.View, choice.View, dragged, slotted }) Ui.Remove(e);
            return said;
        });
        Commands.Add(mod, "iface.window", "iface.window: the probe's window opened (where it was left), then dragged by its title 100 right and 60 down", a =>
        {
            // Uses the id "probe"; iface.reopen opens the same id to check that the position was
            // kept.
            window = Ui.Window(mod, "probe", "Probe Window", 300, 200);
            window.Closed.Add(mod, c => seen.Add("window closed at " + c.Window.X + "," + c.Window.Y));
            var at = window.X + "," + window.Y;
            // The vertical middle of the title bar, where the drag starts.
            var title = window.Y + window.TitleHeight / 2;
            // The first state is already down. The press is at x+30 and the release at x+130, a
            // move of 100 right and, from title to title+60, 60 down.
            ProbeMouse.Then(window.X + 30, title, true);
            ProbeMouse.Then(window.X + 80, title + 30, true);
            ProbeMouse.Then(window.X + 130, title + 60, true);
            ProbeMouse.Then(window.X + 130, title + 60, false);
            // Set before the queued drag plays, so iface.windowat later shows 100,60 if the drag
            // moved the window.
            opened = new Point(window.X, window.Y);
            return "window at " + at;
        });
        Commands.Add(mod, "iface.reopen", "iface.reopen: the probe's window opened again, where it is, and closed", a =>
        {
            window = Ui.Window(mod, "probe", "Probe Window", 300, 200);
            var at = "window at " + window.X + "," + window.Y;
            window.Close();
            return at;
        });
        Commands.Add(mod, "iface.windowat", "iface.windowat: how far the window moved since it opened", a => "window moved " + (window.X - opened.X) + "," + (window.Y - opened.Y));
        Commands.Add(mod, "iface.confirm", "iface.confirm: a yes or no", a =>
            "confirm " + Ui.Confirm(mod, "Sure?", "Really?", () => seen.Add("yes"), "Aye", "Nay", () => seen.Add("no")));
        Commands.Add(mod, "iface.choose", "iface.choose: a choice of three", a =>
            "choose " + Ui.Choose(mod, "Colour", "Which?", i => seen.Add("chose button " + i), "Red", "Green", "Blue"));
        Commands.Add(mod, "iface.seen", "iface.seen", a => "seen: " + string.Join("; ", seen));
    }
}
