/*
 * A test mod for the fixes of Works' own code: its fixes.* commands add an ability and a HUD box,
 * give the player a mod feat and save and load, save a profile, put items in a container, join
 * another game's lobby, read the update check's answers and click the Mods screen's buttons,
 * each answering with what Works' API then says. Other starts a second mod from the same DLL, for
 * the cross-mod API, hook order and a handler's errors.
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
    static bool heard;
    static string joined = "";

    public static void Start(WorksMod mod)
    {
        // Added at load, so a loaded save finds the feat again.
        feat = Feats.Add(mod, "grit", "Grit", "A probe's feat.");
        Inventory.ItemAdded.Add(mod, e => mod.Log.Write("item added: " + e.Item.Name + " x" + e.Item.Stacks));
        Containers.ItemPut.Add(mod, e => mod.Log.Write("item put: " + e.Item.Name + " x" + e.Item.Stacks));
        Mods.Reloaded.Add(mod, r => mod.Log.Write("reloaded " + r.Id));
        Commands.Running.Add(mod, line => { if (line.Line == "fixes.order") mod.Log.Write("order: fixes"); }, HookOrder.Last);
        Commands.Add(mod, "fixes.order", "fixes.order: the console-line handlers log their order", run => "order");
        Commands.Add(mod, "fixes.api", "fixes.api: call fixes2's API, raise its event", run =>
        {
            var twice = Mods.Api<IFixesApi>("fixes2");
            Mods.Raise("fixes.ping", "hi");
            return "api: " + (twice == null ? "none" : twice.Twice(21).ToString()) + " " + Mods.Call("fixes2", "Twice", 4) + " running " + string.Join(",", Mods.Running());
        });
        // A hook of this mod's own: a value passed along handlers in their order, a replace hook
        // that stops at the first handler answering, and runs asked by no mod refused.
        Commands.Add(mod, "fixes.hooks", "fixes.hooks: run hooks of this mod's own", run =>
        {
            var value = new Hook<Action<HookValue<int>>>(mod, "fixes.value");
            value.Add(mod, v => v.Value *= 2, HookOrder.Late);
            value.Add(mod, v => v.Value += 1, HookOrder.Early);
            var v5 = new HookValue<int>("n", 5);
            value.Run(mod, h => h(v5));
            value.Run(null, h => h(v5));
            var replace = new ReplaceHook<Func<string>>(mod, "fixes.replace");
            replace.Add(mod, () => "early", HookOrder.Early);
            replace.Add(mod, () => "late", HookOrder.Late);
            string said = null;
            replace.Run(mod, h => (said = h()) != null);
            return "hooks: " + v5.Value + " " + said + " " + replace.Run(null, h => true);
        });
        Commands.Add(mod, "fixes.ability", "fixes.ability: add an ability and a HUD box", run =>
        {
            Abilities.Add(mod, "zap", "Zap", "A probe's ability.", null);
            HudText.Add(mod, "box", "Box", HudAnchor.TopRight, -10, 10).Show(new HudLines().Add("probe"));
            return "ability added";
        });
        Commands.Add(mod, "fixes.feat", "fixes.feat: give the player the mod feat", run =>
            Feats.Give(World.Player, feat.Key) ? "feat given" : "feat not given");
        Commands.Add(mod, "fixes.unfeat", "fixes.unfeat: take the mod feat from the player", run =>
            Feats.Remove(World.Player, feat.Key) ? "feat taken" : "feat not taken");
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
        Online.Received.Add(mod, m => heard = true);
        Online.MemberJoined.Add(mod, m => joined += ", joined " + m.Player.Name);
        // The other game's lobby, joined once it is there; "send" tells its host we are in it, and
        // the host's "waitword" waits for that word (received, or still in the test store's folder) before it leaves;
        // each answer tells the names MemberJoined gave.
        Commands.Add(mod, "fixes.online", "fixes.online join|send|waitword|waitgone|joined: the test store's lobbies", run =>
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            var inbox = Path.Combine(Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_STORE") ?? ".", "inbox", Online.MyId ?? "-");
            Func<bool> done = run[0] == "join" ? () => Online.FriendsHosting().Count > 0
                : run[0] == "waitword" ? () => heard || Directory.Exists(inbox) && Directory.GetFiles(inbox, "*.msg").Length > 0
                : run[0] == "waitgone" ? () => Online.FriendsHosting().Count == 0 : (Func<bool>)(() => true);
            while (!done() && DateTime.UtcNow < until) Thread.Sleep(100);
            if (run[0] == "join") return Online.Join(Online.FriendsHosting().First().Lobby) ? "joining" : "can't join";
            if (run[0] == "send" && Online.LobbyOwner != null) Online.Send(Online.LobbyOwner, new byte[] { 1 });
            return "online: " + (Online.Lobby ?? "no lobby") + ", host " + (Online.LobbyOwner ?? "none") + joined;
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

    // A second mod from the same DLL (in a load context of its own): an API, a named event, and
    // console-line handlers, one first in order and one that throws.
    public static void Other(WorksMod mod)
    {
        mod.Log.Write("other started");
        Mods.Provide(mod, new FixesApi());
        Mods.Event("fixes.ping").Add(mod, d => mod.Log.Write("heard " + d));
        Commands.Running.Add(mod, line =>
        {
            if (line.Line == "fixes.order") mod.Log.Write("order: fixes2");
            if (line.Line == "fixes.boom") throw new InvalidOperationException("boom");
        }, HookOrder.First);
    }

    static System.Collections.Generic.IEnumerable<euz> Controls(euz c)
    {
        return c == null ? Enumerable.Empty<euz>() : new[] { c }.Concat(c.al().ToList().SelectMany(Controls));
    }
}

public interface IFixesApi { int Twice(int n); }

public class FixesApi { public int Twice(int n) { return n * 2; } }
