/*
 * A test mod for the fixes of Works' own code: its fixes.* commands add an ability and a HUD box,
 * give the player a mod feat and save and load, save a profile, put items in a container, join
 * another game's lobby, read the update check's answers and click the Mods screen's buttons,
 * each answering with what Works' API then says.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnderRailWorks;

public static class FixesProbe
{
    static ModFeat feat;

    public static void Start(WorksMod mod)
    {
        // Added at load, so a loaded save finds the feat again.
        feat = Feats.Add(mod, "grit", "Grit", "A probe's feat.");
        Inventory.ItemAdded.Add(mod, e => mod.Log.Write("item added: " + e.Item.Name + " x" + e.Item.Stacks));
        Containers.ItemPut.Add(mod, e => mod.Log.Write("item put: " + e.Item.Name + " x" + e.Item.Stacks));
        Commands.Add(mod, "fixes.ability", "fixes.ability: add an ability and a HUD box", run =>
        {
            Abilities.Add(mod, "zap", "Zap", "A probe's ability.", null);
            HudText.Add(mod, "box", "Box", HudAnchor.TopRight, -10, 10).Show(new HudLines().Add("probe"));
            return "ability added";
        });
        Commands.Add(mod, "fixes.feat", "fixes.feat: give the player the mod feat", run =>
            Feats.Give(World.Player, feat.Key) ? "feat given" : "feat not given");
        Commands.Add(mod, "fixes.hasfeat", "fixes.hasfeat: whether the player holds the mod feat", run =>
            World.Player == null ? "no player" : "has feat: " + World.Player.HasFeat(feat.Key));
        Commands.Add(mod, "fixes.save", "fixes.save <name>: save the game", run =>
            SaveGames.SaveNow(run[0]) ? "saved " + run[0] : "not saved " + run[0]);
        Commands.Add(mod, "fixes.load", "fixes.load <name>: load a save", run =>
            SaveGames.Load(run[0]) ? "loading " + run[0] : "not loading " + run[0]);
        Commands.Add(mod, "fixes.profile", "fixes.profile <name>: save a profile and show its lines", run =>
        {
            ModLoader.SaveProfile(run[0]);
            return "profile: " + string.Join(" ", File.ReadAllLines(Path.Combine(ModLoader.ModsFolder, "profiles", run[0] + ".ini")).Where(l => !l.StartsWith(";")));
        });
        Commands.Add(mod, "fixes.put", "fixes.put <item path>: put one item into the first container, as the player", run =>
        {
            var box = World.Containers.FirstOrDefault();
            var item = Items.Create(run[0]);
            var held = box == null || item == null ? null : box.Put(item, World.Player);
            return held == null ? "not put" : "put: " + held.Name + " x" + held.Stacks;
        });
        Commands.Add(mod, "fixes.online", "fixes.online join|waitmembers|waitgone: the test store's lobbies", run =>
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            Func<bool> done = run[0] == "join" ? () => Online.FriendsHosting().Count > 0
                : run[0] == "waitmembers" ? () => Online.Members().Count > 1 : (Func<bool>)(() => Online.FriendsHosting().Count == 0);
            while (!done() && DateTime.UtcNow < until) Thread.Sleep(100);
            if (run[0] == "join") return Online.Join(Online.FriendsHosting().First().Lobby) ? "joining" : "can't join";
            return "online: " + (Online.Lobby ?? "no lobby") + ", host " + (Online.LobbyOwner ?? "none");
        });
        Commands.Add(mod, "fixes.updates", "fixes.updates: the updates the check found (waits for it)", run =>
        {
            var until = DateTime.UtcNow.AddSeconds(20);
            while (Updates.Available.Count == 0 && DateTime.UtcNow < until) Thread.Sleep(100);
            return "updates: " + string.Join(", ", Updates.Available.Select(u => u.Key + " " + u.Value.Key));
        });
        // Presses the game's button showing this text, on the screen or a window over it, as a
        // click on it does.
        Commands.Add(mod, "fixes.press", "fixes.press <text>: press the button showing that text", run =>
        {
            var text = string.Join(" ", run);
            var screens = bjn.b();
            var button = new[] { screens.aau(), screens.aaw(), screens.aa0() }.SelectMany(Controls).LastOrDefault(b => (b is dak || b is cao) && b.ai() == text && b.aw());
            if (button == null) return "no button " + text;
            var click = new b25(default(eoo), 0);
            // A menu button (cao) tells the handlers it was given of a click.
            if (button is dak) ((dak)button).ae(click);
            else ((EventHandler<b25>)typeof(cao).GetField("clicked", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button))?.Invoke(button, click);
            return "pressed " + text;
        });
        Commands.Add(mod, "fixes.newmod", "fixes.newmod <id>: a new mod folder in the Mods folder", run =>
        {
            Directory.CreateDirectory(Path.Combine(ModLoader.ModsFolder, run[0]));
            File.WriteAllText(Path.Combine(ModLoader.ModsFolder, run[0], "mod.json"), "{\"id\": \"" + run[0] + "\", \"works\": \"0.0.1\"}");
            return "new mod " + run[0];
        });
    }

    static System.Collections.Generic.IEnumerable<euz> Controls(euz c)
    {
        return c == null ? Enumerable.Empty<euz>() : new[] { c }.Concat(c.al().ToList().SelectMany(Controls));
    }
}
