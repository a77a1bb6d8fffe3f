/*
 * Stand-in for the game's type c1a (not the real game): a zone (a level): its id, its areas, its
 * variables and the point where the player enters it. a(string) loads one from its file, named
 * after the file (a zone entered takes its world map row's name, b(string)): one "Key=Value" a
 * line (blank lines and lines starting with # are skipped):
 *   Area=<name> <width> <height>   an area of that many tiles; what follows stands in it
 *   Entry=<x> <y>                  where the player enters (in the first area)
 *   Waypoint=<name> <x> <y>        a named entry point (in this area) where travel may arrive
 *   Ground=<x> <y> <width> <height>   the ground on those tiles (the tiles one can stand on)
 *   Light=<r> <g> <b>              the area's ambient light (white without one)
 *   Character=<blueprint> <x> <y>  a creature made from its blueprint (vq)
 *   Container=<name> <x> <y> [<item path>[*<count>] ...]   a (solid) container holding those items
 *   Door=<name> <x> <y> [open]     a door, shut unless open
 *   Monitor=<name> <x> <y>         a security monitor (akr), whose window shows what it sees
 *   Lock=<difficulty> [hack]       a lock (d2b) on the container or door of the line before
 *   Loot=<item path> <chance>      an entry of the loot table (ery) of the container before
 *   Owner=<character id>           the container before is that character's (c3g): taking from it
 *                                  is stealing
 *   Trap=<name> <x> <y> <detect> <disarm> [<item path>]   a hidden trap (ed2) of those difficulties,
 *                                  armed with that item
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Data;
using TimelapseVertigo.Playfield.Locale;

public class c1a
{
    private string id;
    private readonly List<aud> areas = new List<aud>();
    private readonly PropertyCollection variables = new PropertyCollection();

    public c1a(string id) { this.id = id; }

    /// <summary>Where the player enters the zone, in its first area.</summary>
    public Vector3 Entry { get; set; }

    /// <summary>The named entry points: where travel to the zone arrives.</summary>
    public readonly Dictionary<string, bt4> Waypoints = new Dictionary<string, bt4>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Loads the zone in a file (see the header); null when there is no such file.</summary>
    public static c1a a(string file)
    {
        if (!File.Exists(file)) return null;
        var zone = new c1a(Path.GetFileNameWithoutExtension(file));
        aud area = null;
        c5x last = null;
        foreach (string raw in File.ReadAllLines(file))
        {
            string line = raw.Trim();
            int eq = line.IndexOf('=');
            if (line.Length == 0 || line.StartsWith("#") || eq < 0) continue;
            string key = line.Substring(0, eq).Trim();
            string[] words = line.Substring(eq + 1).Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (key == "Area")
            {
                area = new aud(zone, words[0], int.Parse(words[1]), int.Parse(words[2]));
                zone.areas.Add(area);
                continue;
            }
            if (key == "Light")
            {
                area.a(new Color(int.Parse(words[0]), int.Parse(words[1]), int.Parse(words[2])), area.h(), area.k());
                continue;
            }
            if (key == "Lock" || key == "Loot" || key == "Owner")
            {
                Aspect(last, key, words);
                continue;
            }
            int first = key == "Entry" || key == "Ground" ? 0 : 1;
            var at = new Vector3(float.Parse(words[first], CultureInfo.InvariantCulture),
                float.Parse(words[first + 1], CultureInfo.InvariantCulture), 0);
            if (key == "Entry") zone.Entry = at;
            else if (key == "Ground") Ground(area, (int)at.X, (int)at.Y, int.Parse(words[2]), int.Parse(words[3]));
            else if (key == "Character") vq.a(words[0], zone, new bt4(area.Name, at), true);
            else if (key == "Waypoint") zone.Waypoints[words[0]] = new bt4(area.Name, at);
            else if (key == "Container") area.a(last = Container(words, at));
            else if (key == "Door") area.a(last = Door(words, at));
            else if (key == "Monitor") area.a(Monitor(words, at));
            else if (key == "Trap") area.a(Trap(words, at));
        }
        return zone;
    }

    /// <summary>The ground on each tile of the rectangle.</summary>
    private static void Ground(aud area, int x, int y, int width, int height)
    {
        for (int ty = y; ty < y + height; ty++)
            for (int tx = x; tx < x + width; tx++)
                area.a(new b0b { g = true, d = new Vector3(tx, ty, 0) });
    }

    /// <summary>A solid container entity holding the items listed after its place.</summary>
    private static c5x Container(string[] words, Vector3 at)
    {
        var entity = new c5x();
        entity.q(words[0]);
        entity.acs(at);
        var box = new c7j(entity);
        box.a(ctz.NoOwner);
        for (int i = 3; i < words.Length; i++)
        {
            string[] item = words[i].Split('*');
            coh stack = coh.Create(item[0]);
            if (stack == null) continue;
            if (item.Length > 1) stack.agh(int.Parse(item[1]));
            box.air().z3(stack, true);
        }
        entity.SetAspect<bim>(box);
        entity.SetAspect(new cd0(entity));
        return entity;
    }

    /// <summary>A lock on the object, an entry of its loot table (rolled when it is first opened), or
    /// its owner.</summary>
    private static void Aspect(c5x entity, string key, string[] words)
    {
        if (key == "Owner")
        {
            var box = entity.GetAspect<bim>() as c7j;
            if (box != null) box.a(ctz.Owned);
            var owned = new c3g(entity, c2n.OwnersOnly);
            owned.g().Add(words[0]);
            entity.SetAspect(owned);
            return;
        }
        if (key == "Lock")
        {
            var kind = words.Length > 1 && words[1] == "hack" ? LockType.Hack : LockType.Lockpick;
            entity.SetAspect(new d2b(entity, kind, int.Parse(words[0]), true, null, d1c.Normal));
            return;
        }
        var loot = entity.GetAspect<ery>();
        if (loot == null) entity.SetAspect(loot = new ery(entity, new c9y()));
        loot.f().a(words[0], double.Parse(words[1], CultureInfo.InvariantCulture));
    }

    /// <summary>A door entity, open when its line says so.</summary>
    private static c5x Door(string[] words, Vector3 at)
    {
        var entity = new c5x();
        entity.q(words[0]);
        entity.acs(at);
        var door = new cnb(entity);
        door.d(words.Length > 3 && words[3] == "open");
        entity.SetAspect<bim>(door);
        return entity;
    }

    /// <summary>A security monitor entity.</summary>
    private static c5x Monitor(string[] words, Vector3 at)
    {
        var entity = new c5x();
        entity.q(words[0]);
        entity.acs(at);
        entity.SetAspect<bim>(new akr(entity));
        return entity;
    }

    /// <summary>A trap entity placed with the map: no one set it.</summary>
    private static c5x Trap(string[] words, Vector3 at)
    {
        var entity = new c5x();
        entity.q(words[0]);
        entity.acs(at);
        entity.SetAspect<b4h>(new ed2(entity, int.Parse(words[3]), int.Parse(words[4]), null, words.Length > 5 ? coh.Create(words[5]) : null));
        return entity;
    }

    /// <summary>The zone's id.</summary>
    public string b() { return id; }

    /// <summary>Names the zone.</summary>
    public void b(string value) { id = value; }

    /// <summary>The zone's areas.</summary>
    public List<aud> j() { return areas; }

    /// <summary>The zone's variables.</summary>
    public PropertyCollection h() { return variables; }
}
