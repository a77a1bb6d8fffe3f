/*
 * Stand-in for the game's type d6f (not the real game): the game manager behind the cnk service.
 * It keeps the state of the game being played (cyt) and its quest controller, the player's
 * settings, the world map and the zone being played. It saves a game into its folder (info.dat,
 * the save's header, global.dat, the state, and the save's store, where the zone being played is
 * stored as one left is), loads one back, lists and deletes saves, starts a new game's state for
 * the new game's screens (are), makes the new game from it once its
 * character is accepted (arf, the player's body made, with a talk and a speech aspect), enters zones (the
 * player's body stands at the zone's entry point; the frame after entering one, or loading a game,
 * the player arrives, ehb.b4, from tb.Update), runs the gameplay clock and the characters' actions, carries out
 * the travel asked for (a0l), starts the zone's areas as it enters or loads one, exports the player's character and leaves the game (b()). Zone
 * files live in data/maps/locale/static (<id>.uz), a zone's first level in data/maps
 * (<id>_L1.uzl) and the world map in data/maps/worldmap.txt, one "id=shown name" a line; a new
 * game starts in its first zone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ouroboros.Common.Data;

public class d6f : cnk
{
    private cyt state;
    private ek2 quests;
    private ls settings;
    private dse map;
    private string zoneId;
    private bool setUp;
    private float fixedZoom = 1f;
    private TimeSpan played;
    private readonly bl1 keeper = new bl1();
    private ehb arrival;

    private static string MapFolder()
    {
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "maps");
    }

    public cyt aqu()
    {
        return state;
    }

    public ex7 aqz()
    {
        if (quests == null && state != null) quests = new ek2(state);
        return quests;
    }

    public c1a aqw()
    {
        return state == null ? null : state.c();
    }

    public ls aq1()
    {
        if (settings == null) settings = ls.a();
        return settings;
    }

    public void arb(ls value)
    {
        CompressedSerializer.SerializeToBinaryFileCompressed(d5x.f(), value, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, false);
        a(value);
    }

    /// <summary>Applies the settings (the game applies its video settings to its window).</summary>
    public void a(ls value)
    {
        settings = value;
        bpo.GetService<tb>().Display();
    }

    public void ar1(float zoom, bool apply)
    {
        fixedZoom = zoom;
        if (!apply) return;
        var screen = bpo.GetService<ps>();
        var view = screen == null ? null : screen.akw();
        if (view != null) view.y = fixedZoom;
    }

    public bool arh()
    {
        return state != null && state.v() != null;
    }

    /// <summary>
    /// A new game's state for the new game's screens (rules, character creation) to fill: a new
    /// player sheet. The game itself is made from it (arf) once the character is accepted.
    /// </summary>
    public void are()
    {
        state = new cyt();
        state.a(new e3q(null, "Player"));
        state.v().e(asp.a);
        quests = null;
        zoneId = null;
        setUp = true;
    }

    /// <summary>Whether the state is a new game's that its screens set up (are) and arf has not made into the game yet.</summary>
    public bool ard()
    {
        return setUp;
    }

    /// <summary>Makes the new game: from the state its screens set up, or a fresh one (a new
    /// player sheet), with an empty store; the player's body is made.</summary>
    public void arf()
    {
        if (!setUp)
        {
            state = new cyt();
            state.a(new e3q(null, "Player"));
            state.v().e(asp.a);
        }
        setUp = false;
        quests = null;
        zoneId = null;
        bmg.c();
        PlayerBody();
    }

    /// <summary>Leaves the game being played: no state remains, and a fight under way ends.</summary>
    public void b()
    {
        var fight = bpo.GetService<d02>() as crp;
        if (fight != null && fight.ahg()) fight.ahr();
        setUp = false;
        state = null;
        quests = null;
        zoneId = null;
    }

    /// <summary>The world map, read from its file the first time.</summary>
    public dse aq0()
    {
        if (map == null) map = ar7();
        return map;
    }

    /// <summary>Reads the world map file; an empty map when there is none.</summary>
    private static dse ar7()
    {
        var read = new dse();
        string file = Path.Combine(MapFolder(), "worldmap.txt");
        if (!File.Exists(file)) return read;
        foreach (string line in File.ReadAllLines(file))
        {
            int at = line.IndexOf('=');
            if (at <= 0) continue;
            read.a().Add(new bfc(line.Substring(0, at).Trim(), line.Substring(at + 1).Trim()));
        }
        return read;
    }

    /// <summary>Puts a zone's first level file where the game reads it (the loose folder or the
    /// save's store); true when it was not there yet, i.e. on the zone's first visit.</summary>
    private static bool a(bfc zone)
    {
        string file = zone.d() + "_L1.uzl";
        string source = Path.Combine(MapFolder(), file);
        byte[] bytes = File.Exists(source) ? File.ReadAllBytes(source) : new byte[0];
        if (bmg.LooseFiles)
        {
            string copy = Path.Combine(d5x.m(), file);
            if (File.Exists(copy)) return false;
            Directory.CreateDirectory(d5x.m());
            File.WriteAllBytes(copy, bytes);
            return true;
        }
        string key = Path.Combine(d5x.x, file).ToLowerInvariant();
        if (bmg.b(key)) return false;
        bmg.b().a(key, bytes, 0, bytes.Length, null);
        return true;
    }

    /// <summary>Enters a zone of the world map: its first level file is placed on a first visit,
    /// the zone is read from the save's store when it was stored there (left, or imported), else
    /// from its file, and becomes the one being played, under its row's name. False when the game has
    /// no state, or the zone is not on the map or has no file.</summary>
    public bool arp(string id)
    {
        bfc row = aq0().a().Find(z => string.Equals(z.d(), id, StringComparison.OrdinalIgnoreCase));
        if (state == null || row == null) return false;
        a(row);
        c1a zone = keeper.yq(row.d()) ?? c1a.a(Path.Combine(MapFolder(), "locale", "static", row.d() + ".uz"));
        if (zone == null) return false;
        zone.b(row.d());
        if (state.c() != null) arr(true);
        zoneId = row.d();
        state.a(zone);
        a(zone);
        foreach (var area in zone.j()) area.bc(true);
        arrival = new ehb();
        return true;
    }

    /// <summary>The player enters the zone: his body (made the first time, as the player's) stands
    /// at the zone's entry point in its first area.</summary>
    private void a(c1a zone)
    {
        if (state.v() == null || zone.j().Count == 0) return;
        var body = PlayerBody();
        body.an();
        body.acs(zone.Entry);
        zone.j()[0].a(body);
    }

    /// <summary>The player's body, made the first time, as the player's (with a talk aspect);
    /// null without a player sheet.</summary>
    private c5x PlayerBody()
    {
        au2 sheet = state.v();
        if (sheet == null) return null;
        var body = sheet.b() as c5x;
        if (body != null) return body;
        body = new c5x();
        ((cae)body).q(((efk)sheet).Name);
        var character = new amc(body, new dsx());
        character.h(true);
        body.SetAspect(character);
        body.SetAspect(new a6p(body, null));
        body.SetAspect(new ale(body));
        body.SetAspect(new ny(body));
        body.SetAspect(new c0s(body));
        body.SetAspect<j7>(new bn5(body));
        body.g |= e2b.d;
        sheet.a((b0b)body);
        return body;
    }

    /// <summary>Stores the zone being played with the zones left behind.</summary>
    public void arr(bool leaving)
    {
        if (state != null && state.c() != null && zoneId != null) keeper.yp(zoneId, state.c(), leaving);
    }

    /// <summary>Writes the game's state to the save's global.dat.</summary>
    private void b(string name, bool auto)
    {
        CompressedSerializer.SerializeToBinaryFileCompressed(Path.Combine(d5x.d(name), "global.dat"), state, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, true);
    }

    /// <summary>Saves the game under a name; the next frame is taken as the save's picture (tb.ll()).</summary>
    public void arg(string name, bool auto, bool keepPrevious)
    {
        tb.ll();
        string folder = d5x.d(name);
        if (!keepPrevious && Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        arr(false);
        b(name, auto);
        bmg.Write(folder);
        var entry = new a3r(name, DateTime.Now, state.m(), new List<string>(dk2.b()), dm9.d);
        CompressedSerializer.SerializeToBinaryFileCompressed(Path.Combine(folder, "info.dat"), entry, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, true);
    }

    /// <summary>Loads the named save: its state becomes the game being played, with the save's
    /// store; the zone being played is read back from the store, the player's body where it stood.</summary>
    public void ari(string name)
    {
        state = CompressedSerializer.DeserializeFromBinaryFileCompressed<cyt>(Path.Combine(d5x.d(name), "global.dat"), SaveGameSerializerBinder.Instance, true);
        quests = null;
        bmg.Read(d5x.d(name));
        zoneId = state.c() == null ? null : state.c().b();
        if (state.c() == null) return;
        var body = state.v().b();
        state.a(keeper.yq(zoneId));
        var stood = state.c().j().Find(x => x.Name == body.ag().Name);
        body.an();
        stood.a(body);
        foreach (var area in state.c().j()) area.bc(true);
        arrival = new ehb();
    }

    /// <summary>The player's arrival in the zone entered or loaded the frame before (ehb.b4), once.</summary>
    public void Arrive()
    {
        if (arrival != null) arrival.b4();
        arrival = null;
    }

    public void arn(string name)
    {
        string folder = d5x.d(name);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    public List<a3r> arm()
    {
        var saves = new List<a3r>();
        if (!Directory.Exists(d5x.k())) return saves;
        foreach (string folder in Directory.GetDirectories(d5x.k()))
        {
            string info = Path.Combine(folder, "info.dat");
            if (File.Exists(info)) saves.Add(CompressedSerializer.DeserializeFromBinaryFileCompressed<a3r>(info, SaveGameSerializerBinder.Instance, true));
        }
        return saves;
    }

    /// <summary>The game's update: while a game is played and the screen is not paused, the
    /// gameplay clock and the characters' actions run, and a travel asked for is carried out.</summary>
    public void d1(TimeSpan elapsed)
    {
        var screen = bpo.GetService<ps>();
        if (state == null || (screen != null && screen.ak4())) return;
        a(this, new c4i(elapsed));
        played += elapsed;
        var actions = bpo.GetService<cix>() as ix;
        if (actions != null) actions.a(elapsed, played);
        c();
    }

    /// <summary>Carries out the travel asked for (a0l.b): the player enters the zone, at its entry
    /// point of the name asked for when it has one.</summary>
    private void c()
    {
        c2w request = a0l.b;
        a0l.b = null;
        if (request == null || !arp(request.b())) return;
        bt4 entry;
        var body = state.v().b() as c5x;
        var area = state.c().Waypoints.TryGetValue(request.c() ?? "", out entry) ? state.c().j().Find(x => x.Name == entry.a()) : null;
        if (body != null && area != null) a0l.a(body, area, entry.b(), null, true);
    }

    /// <summary>The gameplay clock's step: the world time moves on, and so does the time of the
    /// status effects of every creature of the zone not in a fight (a fighter's pass by turns).</summary>
    private void a(object sender, c4i step)
    {
        state.a(step.a);
        var fight = bpo.GetService<d02>() as crp;
        var zone = state.c();
        if (zone == null) return;
        foreach (var creature in zone.j().SelectMany(x => x.d()).OfType<c5x>().Select(x => x.GetAspect<amc>()).ToList())
        {
            var sheet = creature == null ? null : creature.aa();
            if (sheet != null && !sheet.p() && (fight == null || fight.ahu(sheet) == null)) sheet.a7().a(step.a.TotalMilliseconds, false);
        }
    }

    /// <summary>Builds a body for a character's sheet: an entity named after it whose character
    /// aspect reads the sheet, bound to the sheet.</summary>
    private c5x a(au2 sheet)
    {
        var body = new c5x();
        ((cae)body).q(((efk)sheet).Name);
        body.SetAspect(new amc(body, new StandAloneProvider<efk>(sheet)));
        body.SetAspect(new a6p(body, ((efk)sheet).ab()));
        body.SetAspect(new ale(body));
        body.SetAspect(new ny(body));
        body.SetAspect(new c0s(body));
        sheet.a((b0b)body);
        return body;
    }

    public void arv()
    {
        au2 player = state == null ? null : state.v();
        if (player == null) return;
        var file = new ajk { a = player, b = dm9.d, c = DateTime.Now, d = state.m(), e = new List<string>(dk2.b()) };
        string folder = Path.Combine(d5x.e(), "Characters");
        Directory.CreateDirectory(folder);
        file.WriteFile(Path.Combine(folder, ((efk)player).Name + ".ucf"));
    }
}
