/*
 * Stand-in for the game's type vq (not the real game): makes an entity from a blueprint and puts
 * it at a place in a zone. A blueprint is a file data/meta/playfield/blueprints/locale/<path>.upeb
 * of Key=Value lines: Name (the entity's name; the file's name without it), Character=true for
 * a creature, which gets a character aspect (amc) over a sheet of its own, a body naming its
 * blueprint (a6p), walks (ale, taking orders through ny), speaks (c0s) and an AI (bm6) whose behaviour can
 * answer a noise (FulfillNoiseBackupRequest), Item=<item path>[*<count>] for a stack it carries
 * in its bag (one line each), Dialog=<conversation>
 * for one that has a conversation of its own (a talk aspect, bn5) and Store=<store id> for a
 * merchant (dvp) keeping that store.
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
        string dialog = null, store = null;
        var carried = new System.Collections.Generic.List<string>();
        foreach (var line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            if (key == "Name") name = value;
            else if (key == "Character") character = bool.Parse(value);
            else if (key == "Dialog") dialog = value;
            else if (key == "Store") store = value;
            else if (key == "Item") carried.Add(value);
        }
        var entity = new c5x();
        entity.q(name);
        if (character)
        {
            var sheet = new efk(blueprint, name);
            foreach (var line in carried)
            {
                var item = line.Split('*');
                var stack = coh.Create(item[0]);
                if (stack == null) continue;
                if (item.Length > 1) stack.agh(int.Parse(item[1]));
                sheet.m().z3(stack, true);
            }
            entity.SetAspect(new amc(entity, new StandAloneProvider<efk>(sheet)));
            entity.SetAspect(new a6p(entity, blueprint));
            entity.SetAspect(new ale(entity));
            entity.SetAspect(new ny(entity));
            entity.SetAspect(new c0s(entity));
            var behaviour = new pd("Npc");
            behaviour.g().Add(new c96("FulfillNoiseBackupRequest"));
            entity.SetAspect(new bm6(entity, behaviour));
        }
        if (dialog != null)
        {
            var talk = new bn5(entity);
            talk.b(dialog);
            entity.SetAspect<j7>(talk);
        }
        if (store != null)
        {
            var trade = new dvp(entity);
            trade.b(store);
            entity.SetAspect(trade);
        }
        entity.acs(location.b());
        area.a(entity);
        return entity;
    }
}
