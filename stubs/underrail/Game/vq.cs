/*
 * Stand-in for the game's type vq (not the real game): makes an entity from a blueprint and puts
 * it at a place in a zone. A blueprint is a file data/meta/playfield/blueprints/locale/<path>.upeb
 * of Key=Value lines: Name (the entity's name; the file's name without it) and Character=true for
 * a creature, which gets a character aspect (amc) over a sheet of its own.
 */
using System;
using System.IO;
using System.Linq;
using Ouroboros.Common.Data;

public static class vq
{
    /// <summary>The entity made and placed; null when there is no such blueprint or no such area in the zone.</summary>
    public static c5x a(string blueprint, c1a zone, bt4 location, bool loaded)
    {
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "meta", "playfield", "blueprints", "locale",
            blueprint.Replace('\\', Path.DirectorySeparatorChar) + ".upeb");
        var area = zone.j().FirstOrDefault(x => x.Name == location.a());
        if (!File.Exists(file) || area == null) return null;
        string name = Path.GetFileNameWithoutExtension(file);
        bool character = false;
        foreach (var line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            if (key == "Name") name = value;
            else if (key == "Character") character = bool.Parse(value);
        }
        var entity = new c5x();
        entity.q(name);
        if (character) entity.SetAspect(new amc(entity, new StandAloneProvider<efk>(new efk(blueprint, name))));
        entity.acs(location.b());
        area.a(entity);
        return entity;
    }
}
