/*
 * A test mod for the Mods screen, the main menu's pages, the HUD and the options screen, used as a
 * player does with the mouse (ProbeMouse): mods.click <text> presses the control showing that
 * text, mods.row <name> the Mods screen's row of that mod; the other commands say what the game
 * and the Mods folder then hold. mods.seen lists the events heard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

public static class ModsScreenProbe
{
    static readonly List<string> seen = new List<string>();
    static bool keyUp;
    static readonly Type Manager = typeof(WorksMod).Assembly.GetType("UnderRailWorks.Internal.ModManager");
    static readonly Type Problems = typeof(WorksMod).Assembly.GetType("UnderRailWorks.Internal.ModProblems");

    public static void Start(WorksMod mod)
    {
        // The mouse takes one state a frame; a key goes up once the game saw it down.
        GameEvents.Update.Add(mod, u =>
        {
            ProbeMouse.Frame();
            if (keyUp) Keyboard.SetState(new KeyboardState());
            keyUp = false;
        });
        var page = MainMenu.AddPage(mod, "Probe Page");
        page.AddButton("Page Button", () => seen.Add("page button"));
        page.Opened.Add(mod, p => seen.Add("page opened"));
        page.Closed.Add(mod, p => seen.Add("page closed"));
        Hud.Created.Add(mod, h => seen.Add("hud created"));
        Hud.Destroyed.Add(mod, h => seen.Add("hud destroyed"));
        OptionsScreen.Created.Add(mod, o => seen.Add("options screen"));

        // The console takes quotes away: ' stands for ".
        Commands.Add(mod, "mods.click", "mods.click <text>: press the control showing that text", a =>
        {
            var want = string.Join(" ", a).Replace('\'', '"');
            if (!want.Contains("\"")) return ProbeMouse.Click(want) ? "clicked " + want : "no " + want;
            // findtext is asked for the text before the quotes; the control showing all of it is pressed.
            var found = ProbeMouse.Reply("works.findtext " + want.Split('"')[0]).Split('|').LastOrDefault(l => l.Contains("\"" + want + "\" at "));
            if (found == null) return "no " + want;
            var at = found.Substring(found.LastIndexOf(" at ") + 4).Trim().Split(' ');
            ProbeMouse.Click(int.Parse(at[0]), int.Parse(at[1]));
            return "clicked " + want;
        });
        // The list's rows start two pixels below its top, one RowHeight each, from its First.
        Commands.Add(mod, "mods.row", "mods.row <name>: press the Mods screen's row of that mod", a =>
        {
            var list = (UiList)Manager.GetField("list", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            if (list == null) return "no mods screen";
            int i = list.Items.ToList().FindIndex(t => t.IndexOf(a[0], StringComparison.OrdinalIgnoreCase) >= 0);
            int row = (int)typeof(UiList).GetField("RowHeight", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list);
            var b = list.View.Bounds;
            ProbeMouse.Click(b.X + 20, b.Y + 2 + (i - list.First) * row + row / 2);
            return "row " + i + " of " + string.Join("; ", list.Items);
        });
        Commands.Add(mod, "mods.key", "mods.key <key>: tap a key", a =>
        {
            Keyboard.SetState(new KeyboardState((Keys)Enum.Parse(typeof(Keys), a[0])));
            keyUp = true;
            return "key " + a[0];
        });
        Commands.Add(mod, "mods.ini", "mods.ini: the Mods folder's mods.ini", a =>
        {
            var ini = Path.Combine(ModLoader.ModsFolder, "mods.ini");
            return "mods.ini: " + (File.Exists(ini) ? string.Join(" ", File.ReadAllLines(ini).Where(l => l.Length > 0 && !l.StartsWith(";"))) : "none");
        });
        Commands.Add(mod, "mods.loaded", "mods.loaded: the loaded mods in their load order", a =>
            "loaded: " + string.Join(",", ModLoader.Mods.Where(m => m.Loaded).OrderBy(m => m.LoadIndex).Select(m => m.Id)));
        Commands.Add(mod, "mods.profiles", "mods.profiles: the saved profiles", a => "profiles: " + string.Join(",", ModLoader.Profiles()));
        // The colour the main menu's Mods button's text has now.
        Commands.Add(mod, "mods.button", "mods.button: the main menu's Mods button's colour", a =>
        {
            var button = Problems.GetField("Button", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return button == null ? "no mods button" : "mods button " + button.GetType().GetField("a", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(button);
        });
        Commands.Add(mod, "mods.hud", "mods.hud: a part and a text box of the probe's on the HUD", a =>
        {
            Hud.AddPart(mod, "part", "Probe part", Ui.Label("Probe part", 100), 10, 10);
            HudText.Add(mod, "box", "Box", HudAnchor.TopRight, -10, 10).Show(new HudLines().Add("Probe box"));
            return "hud parts: " + string.Join(",", Hud.ModParts.Select(p => p.Name));
        });
        Commands.Add(mod, "mods.closeoptions", "mods.closeoptions: cancel the options screen", a =>
            "options closed " + OptionsScreen.Close(false) + ", main menu " + MainMenu.IsShowing);
        Commands.Add(mod, "mods.seen", "mods.seen", a => "seen: " + string.Join("; ", seen));
    }
}
