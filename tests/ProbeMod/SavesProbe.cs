/*
 * A test mod for settings, keys, saves and new games: each saves.* command does what a player or
 * a mod would (the game's buttons pressed or clicked with FNA's mouse, FNA's keyboard set) and
 * prints what Works answers; the game events it hears are written to its log.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

public static class SavesProbe
{
    static Keybind key;
    static TimeSpan advanced;
    static int wheel;

    public static void Start(WorksMod mod)
    {
        // A monitor of many modes, so the resolution drop-down is long.
        GraphicsAdapter.DefaultAdapter = new GraphicsAdapter(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode,
            Enumerable.Range(0, 30).Select(i => new DisplayMode(1024 + 64 * i, 768)).ToList());
        key = Keybinds.Add(mod, "toggle", "Toggle", Keys.F7);
        Keybinds.Changed.Add(mod, c => mod.Log.Write("changed " + c.OldKey + " -> " + c.Key));
        SettingsPage.Add(mod, page => page.KeyField(key, "Toggle key"), null, (k, e) => mod.Log.Write("edited " + k + "=" + e.Get(k)));
        GameEvents.NewGame.Add(mod, g => mod.Log.Write("new game, player " + (World.Player == null ? "none" : World.Player.Name)));
        GameEvents.GameLoaded.Add(mod, g => mod.Log.Write("loaded " + g.Save));
        GameEvents.ZoneSettled.Add(mod, z => mod.Log.Write("settled in " + z.Zone + (z.FirstVisit ? " (first visit)" : "")));
        CharacterCreation.Accepting.Add(mod, c => { if (c.Name == "Nobody") c.Cancel(); });
        CharacterCreation.Imported.Add(mod, i => mod.Log.Write("imported " + i.Name));

        // The mouse takes one state a frame: a click is the left button down for a frame, then up.
        GameEvents.Update.Add(mod, u => ProbeMouse.Frame());
        Commands.Add(mod, "saves.click", "saves.click <text>: click the middle of the control showing that text", run =>
        {
            var want = string.Join(" ", run);
            return ProbeMouse.Click(want) ? null : "no " + want;
        });
        Commands.Add(mod, "saves.wait", "a frame", run => null);
        Commands.Add(mod, "saves.window", "the game's window as its video settings were applied: borderless or not, its size", run =>
        {
            var window = bpo.GetService<tb>().Window;
            return "window borderless " + window.IsBorderlessEXT + ", " + window.ClientBounds.Width + "x" + window.ClientBounds.Height;
        });
        Commands.Add(mod, "saves.settings", "settings of Works and the mod, a text", run =>
        {
            mod.Settings.Set("colour", "red");
            return "settings: MaxFps=" + WorksSettings.Get("MaxFps") + " colour=" + mod.Settings.Get("colour") + " text=" + mod.T("greeting");
        });
        // Options, opened from the main menu's Options button; its Works tab, then Controls, opened by their tabs.
        Commands.Add(mod, "saves.options", "the options", run =>
            "options open " + bjn.b().aau().al().OfType<t1>().Any() + ", key " + key.Key);
        // The Works tab: the mod's section (the last fold's caption) opened with the mouse, then its key row read.
        Commands.Add(mod, "saves.section", "saves.section [first]: open the last (or first) section on the tab shown", run =>
        {
            var captions = Walk(bjn.b().aau()).Where(c => c.GetType().Name == "UiCustomControl");
            var caption = run.Count > 0 ? captions.FirstOrDefault() : captions.LastOrDefault();
            if (caption == null) return "no section";
            ProbeMouse.Click(caption.at().X + caption.a3().c / 2, caption.at().Y + caption.a3().d / 2);
            return null;
        });
        // A tick box of the options clicked: the one on the row of that label.
        Commands.Add(mod, "saves.tick", "saves.tick <label>: click the tick box of that row", run =>
        {
            var label = string.Join(" ", run);
            var all = Walk(bjn.b().aau()).ToList();
            var tick = all.Skip(all.FindIndex(c => c.ai() == label) + 1).OfType<cao>().FirstOrDefault();
            if (tick == null) return "no " + label;
            ProbeMouse.Click(tick.at().X + tick.a3().c / 2, tick.at().Y + tick.a3().d / 2);
            return null;
        });
        // The wheel turned down over the control showing that text, or the options page's scroll bar.
        Commands.Add(mod, "saves.wheel", "saves.wheel [text]: the wheel turned down over that control or the options page's bar", run =>
        {
            var at = new[] { "780", "300" };
            var found = ProbeMouse.Reply("works.findtext " + string.Join(" ", run)).Split('|').LastOrDefault(l => l.Contains(" at "));
            if (run.Count > 0 && found != null) at = found.Substring(found.LastIndexOf(" at ") + 4).Trim().Split(' ');
            // A turn of a player's wheel, never within Works' few milliseconds of the last (the game may run uncapped).
            System.Threading.Thread.Sleep(10);
            wheel -= 120;
            Mouse.SetState(new MouseState(int.Parse(at[0]), int.Parse(at[1]), wheel, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            return null;
        });
        // The wheel back where it was, with the mouse off the options.
        Commands.Add(mod, "saves.unwheel", "the wheel back at 0, off the options", run =>
        {
            wheel = 0;
            Mouse.SetState(new MouseState(1000, 700, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
            return null;
        });
        // The open drop-down's rows shown: how many, the first and the last.
        Commands.Add(mod, "saves.list", "the rows the open drop-down shows", run =>
        {
            var rows = Walk(bjn.b().aau()).OfType<aw9>().SelectMany(b => b.al().OfType<zt>()).Select(r => r.ai()).ToList();
            return "list " + rows.Count + " rows, " + rows.FirstOrDefault() + " to " + rows.LastOrDefault();
        });
        Commands.Add(mod, "saves.field", "the tab shown and the key its key row reads", run =>
            "tab " + string.Join(",", Walk(bjn.b().aau()).OfType<cvh>().Select(p => p.ai()))
            + ", field " + string.Join(",", Walk(bjn.b().aau()).OfType<clf>().Select(f => f.s())));
        // Options -> Controls: the mod's row's button has opened the rebind dialog; F8 is pressed.
        Commands.Add(mod, "saves.rebind", "the rebind dialog's key, then F8 pressed", run =>
        {
            var row = Walk(bjn.b().aaw()).OfType<clf>().Select(f => f.s().ToString()).FirstOrDefault();
            Keyboard.SetState(new KeyboardState(Keys.F8));
            return "row " + row;
        });
        Commands.Add(mod, "saves.rebound", "F8 let go; the rebind dialog's Accept clicked", run =>
        {
            Keyboard.SetState(new KeyboardState());
            var accept = Walk(bjn.b().aaw()).OfType<dak>().LastOrDefault(b => b.ai() == "Accept");
            if (accept == null) return "no dialog";
            ProbeMouse.Click(accept.at().X + accept.a3().c / 2, accept.at().Y + accept.a3().d / 2);
            return null;
        });
        Commands.Add(mod, "saves.accept", "accept the options", run =>
        {
            var rebound = key.Key;
            OptionsScreen.Close(true);
            return "key " + rebound + ", after the options " + key.Key;
        });
        // The main menu's New Game: the rules accepted, the character named and accepted.
        Commands.Add(mod, "saves.newgame", "a new game from the main menu", run =>
        {
            if (!Session.StartNewGame()) return "not on the main menu";
            Press(bjn.b().aau(), null, "Accept");
            var made = CharacterCreation.Current;
            if (made == null) return "no character creation";
            var feats = string.Join(",", made.FeatsAvailable);
            if (run.Count > 1) Import(run[1]);
            CharacterCreation.Current.Name = run[0];
            Press(bjn.b().aau(), null, "Accept");
            return "feats " + feats + "; player " + (World.Player == null ? "none" : World.Player.Name);
        });
        Commands.Add(mod, "saves.goback", "character creation with Go back, left by it", run =>
        {
            Session.OpenCharacterCreation("Go back");
            Press(bjn.b().aau(), null, "Go back");
            return "back, on the main menu: " + (bjn.b().aau() is a8k);
        });
        Commands.Add(mod, "saves.keep", "mod data, the house, a save", run =>
        {
            SaveData.Of(mod).Set("visits", 3);
            SaveData.CharacterOf(mod).Set("origin", "probe");
            PlayerHouse.SetElement("MainFloorDebris", "cleared");
            Variables.Global.Set("probe_var", 7);
            return "kept, renovated " + PlayerHouse.Renovated(HouseFloor.Main) + ", saved " + SaveGames.SaveNow("probe1");
        });
        Commands.Add(mod, "saves.load", "load the save", run =>
        {
            SaveData.Of(mod).Set("visits", 0);
            return "load " + SaveGames.Load("probe1");
        });
        Commands.Add(mod, "saves.read", "what the save brought back", run =>
            "visits " + SaveData.Of(mod).Get<int>("visits") + ", var " + Variables.Global.Get<int>("probe_var") + ", renovated "
            + PlayerHouse.Renovated(HouseFloor.Main) + ", clock " + (GameClock.WorldTime > TimeSpan.Zero) + ", in " + World.ZoneId);
        Markers.Changed.Add(mod, m => mod.Log.Write("markers changed"));
        Commands.Add(mod, "saves.marker", "a marker of the mod's where the player stands", run =>
        {
            Markers.Add(mod, "camp", World.ZoneId, null, 2, 3, "Probe camp");
            return "markers here " + Markers.Here.Count;
        });
        // The save's UnderRailWorks.json broken and the character's data changed: a load has them
        // back from the copy inside the save.
        Commands.Add(mod, "saves.damage", "the mods' data file of the save broken", run =>
        {
            SaveData.CharacterOf(mod).Set("origin", "changed");
            Markers.Remove(mod, "camp");
            File.WriteAllText(Path.Combine(d5x.d("probe1"), "UnderRailWorks.json"), "{\"mods\": ");
            return "damaged, markers " + Markers.Of(mod).Count;
        });
        Commands.Add(mod, "saves.recovered", "what came back after the broken file", run =>
            "origin " + SaveData.CharacterOf(mod).Get<string>("origin") + ", visits " + SaveData.Of(mod).Get<int>("visits")
            + ", markers " + string.Join(",", Markers.Of(mod).Select(m => m.Label)) + ", bad " + File.Exists(Path.Combine(d5x.d("probe1"), "UnderRailWorks.json.bad")));
        // G6: expansions switched on the main menu; a zone variable and the clock in a game.
        GameEvents.ExpansionsChanged.Add(mod, e => mod.Log.Write("expansions " + string.Join(",", e.Before) + " -> " + string.Join(",", e.Active)));
        GameEvents.GameTimeAdvanced.Add(mod, t => advanced += t.Elapsed);
        Commands.Add(mod, "saves.expansions", "installed expansions, one switched off, all back on", run =>
        {
            var installed = string.Join(",", Expansions.Installed);
            var off = Expansions.SwitchOff(mod, new[] { "xphw" }) + " " + string.Join(",", Expansions.Active) + " heavy duty " + Expansions.HeavyDuty;
            return "installed " + installed + ", off " + off + ", all on " + Expansions.AllOn(mod) + " " + string.Join(",", Expansions.Active);
        });
        Commands.Add(mod, "saves.clock", "a zone variable, and the time passed since the last ask", run =>
        {
            Variables.Zone.Set("probe_zone", 3);
            var said = "zone var " + Variables.Zone.Get<int>("probe_zone") + ", global " + Variables.Global.Get<int>("probe_zone") + ", clock " + GameClock.WorldTime + ", advanced " + advanced;
            advanced = TimeSpan.Zero;
            return said;
        });
        Commands.Add(mod, "saves.quit", "quit to the main menu", run => "quit " + Session.QuitToMainMenu());
    }

    // Creation's Import: the character file list opens, the named file is picked and accepted.
    static void Import(string name)
    {
        Press(bjn.b().aau(), null, "Import");
        Press(bjn.b().aaw(), null, name);
        Press(bjn.b().aaw(), null, "Accept");
    }

    // Presses the last button with this text (after the row labelled so, when given) under root;
    // the text of the row's button, or null.
    static string Press(euz root, string row, string text, bool startsWith = false)
    {
        var all = Walk(root).ToList();
        var from = row == null ? 0 : all.FindIndex(c => c.ai() == row);
        if (from < 0) return null;
        var button = all.Skip(from).OfType<dak>().Where(b => b.ai() != null && (startsWith ? b.ai().StartsWith(text) : b.ai() == text));
        var pressed = row == null ? button.LastOrDefault() : button.FirstOrDefault();
        if (pressed == null) return null;
        pressed.ae(null);
        return pressed.ai();
    }

    static System.Collections.Generic.IEnumerable<euz> Walk(euz root)
    {
        yield return root;
        foreach (var child in root.al().ToList())
            foreach (var c in Walk(child)) yield return c;
    }
}
