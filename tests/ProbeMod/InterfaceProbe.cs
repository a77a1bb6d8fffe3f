/*
 * A test mod for the interface: it works the game as a player does, through FNA's mouse and
 * keyboard (the stand-in device) and Works' API, and answers with what it sees: iface.click <text>
 * presses the left button on the control showing that text (down a frame, then up), iface.key
 * <key> taps a key, and the other commands ask the API. iface.seen lists the events heard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

public static class InterfaceProbe
{
    static readonly List<string> seen = new List<string>();
    static UiElement menu;
    static UiList list;
    static bool keyUp, highlight, outlined;
    static UiTextBox box;

    static Character Named(string name) { return World.Characters.FirstOrDefault(c => c.Name == name); }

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
            ProbeMouse.Frame();
            if (keyUp) Keyboard.SetState(new KeyboardState());
            keyUp = false;
        });

        Highlight.Request(mod, () => highlight);
        WorldDraw.LayerDrawing.Add(mod, r => { var c = r.Layer.Entity.Character; if (c != null && c.IsPlayer) outlined = r.Layer.Owner.HasOutline; });
        Commands.Add(mod, "iface.hold", "iface.hold: K held, the mouse on the world view's middle, the wheel turned up a step; the highlight asked for", a =>
        {
            var view = ((dka)bpo.GetService<ps>()).akw();
            var at = view.at();
            var size = view.a3();
            var outline = "outlined before " + outlined;
            Keyboard.SetState(new KeyboardState(Keys.K));
            Mouse.SetState(new MouseState(at.X + size.c / 2, at.Y + size.d / 2, 120, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            highlight = true;
            return outline + ", zoom " + Camera.Zoom + ", mouse to " + (at.X + size.c / 2) + "," + (at.Y + size.d / 2);
        });
        Commands.Add(mod, "iface.held", "iface.held: the keys and mouse as Input reads them, the zoom and the player's outline", a =>
            "K down " + Input.Down(Keys.K) + " pressed " + Input.Pressed(Keys.K) + ", mouse " + Input.Mouse.X + "," + Input.Mouse.Y
            + ", zoom " + Camera.Zoom + ", outlined " + outlined + ", highlight " + Highlight.IsOn);
        Commands.Add(mod, "iface.type", "iface.type: K let go, a text box on the HUD focused and T typed", a =>
        {
            highlight = false;
            var was = Input.Typing;
            box = Ui.TextBox(100);
            Ui.Add(Hud.Root, box, 10, 10);
            box.Focus();
            Keyboard.SetState(new KeyboardState(Keys.T));
            keyUp = true;
            return "typing before " + was;
        });
        Commands.Add(mod, "iface.typing", "iface.typing: whether Input says a text box has focus; the box taken away", a =>
        {
            var typing = Input.Typing;
            Ui.Remove(box);
            return "typing " + typing;
        });
        Commands.Add(mod, "iface.follow", "iface.follow: the camera follows the guard, who then steps to 5,6", a =>
        {
            var guard = Named("Guard");
            Camera.Follow(guard);
            guard.TeleportTo(5, 6);
            return "following";
        });
        Commands.Add(mod, "iface.followed", "iface.followed: where the camera is and the guard is", a =>
        {
            var guard = Named("Guard");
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
            var want = string.Join(" ", a);
            return ProbeMouse.Click(want) ? "clicked " + want : "no " + want;
        });
        Commands.Add(mod, "iface.key", "iface.key <key>", a =>
        {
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
            ProbeMouse.Click(b.X + 20, b.Y + 2 + 30);
            return "list";
        });
        Commands.Add(mod, "iface.listcheck", "iface.listcheck", a => "hot=" + Ui.IsHot(list.View) + " list=" + list.Selection);
        Commands.Add(mod, "iface.ask", "iface.ask", a => "ask " + Ui.Ask(mod, "Your name?", "Bob", t => seen.Add("asked " + t)));
        Commands.Add(mod, "iface.asknumber", "iface.asknumber", a => "asknumber " + Ui.AskNumber(mod, "How many?", 1, 10, 4, n => seen.Add("number " + n)));
        Commands.Add(mod, "iface.windows", "iface.windows: open the inventory, the notes and the character sheet", a =>
            "open " + Windows.Open(Window.Inventory) + " " + Windows.Open(Window.Notes) + " " + Windows.Open(Window.CharacterSheet));
        Commands.Add(mod, "iface.openwindows", "iface.openwindows", a => "windows: " + string.Join(",", Windows.OpenWindows.Select(w => w.Kind)));
        Commands.Add(mod, "iface.camera", "iface.camera: centre on (3,4), then on the guard", a =>
        {
            Camera.Center = new Vector2(3, 4);
            var first = Camera.Center;
            var guard = Named("Guard");
            Camera.CenterOn(guard);
            return "camera " + first.Value.X + "," + first.Value.Y + " then " + Camera.Center.Value.X + "," + Camera.Center.Value.Y
                + " guard " + guard.Position.X + "," + guard.Position.Y;
        });
        Commands.Add(mod, "iface.talk", "iface.talk: the player beside the guard talks to him", a =>
        {
            var guard = Named("Guard");
            World.Player.TeleportTo((int)guard.Position.X - 1, (int)guard.Position.Y);
            return "talk " + TalkAs.Talk(World.Player, guard, l => { }, () => seen.Add("talk ended"));
        });
        Commands.Add(mod, "iface.talkstate", "iface.talkstate", a => "open=" + TalkAs.IsOpen + " shown=" + TalkAs.IsShown + " hud=" + Hud.Visible);
        Commands.Add(mod, "iface.close", "iface.close: close the talk shown", a => "closed " + TalkAs.CloseShown());
        Dialogs.Add(mod, "chat", b => b.Line("hi", "Hello from the probe.").Option("Bye.", null));
        Dialogs.Started.Add(mod, d => seen.Add("dialog started " + d.Name));
        Dialogs.Ended.Add(mod, d => seen.Add("dialog ended " + d.Name));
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
        Commands.Add(mod, "iface.pack", "iface.pack: the text the mod's content pack gives", a => "pack text: " + Text.Get("ui/pack_greeting"));
        Commands.Add(mod, "iface.seen", "iface.seen", a => "seen: " + string.Join("; ", seen));
    }
}
