/*
 * A test mod for the character, rules, world, party and zone jobs: its world.* commands use the
 * API on the player and the yard's guard and print what the game answers. world.wait prints
 * nothing; it lets a frame pass.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using UnderRailWorks;

public static class WorldProbe
{
    static bool willBonus;
    static byte[] kept;
    static readonly System.Collections.Generic.List<string> seen = new System.Collections.Generic.List<string>();

    static Character Named(string name)
    {
        return World.Characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    static System.Collections.Generic.IEnumerable<euz> Walk(euz root)
    {
        yield return root;
        foreach (var child in root.al().ToList())
            foreach (var c in Walk(child)) yield return c;
    }

    static string Where(Character c)
    {
        return c.Name + " at " + (int)c.Position.X + "," + (int)c.Position.Y + " in " + World.ZoneId;
    }

    public static void Start(WorksMod mod)
    {
        var needs = new FeatRequirements();
        needs.Abilities["Strength"] = 6;
        var feat = Feats.Add(mod, "nimble", "Nimble", "Agility +2", needs, null, new[] { StatBonus.Ability("Agility", 2) });
        var sharp = StatusEffects.Add(mod, "sharp", "Sharp", "Perception +1", null, StatBonus.Ability("Perception", 1));
        Stats.Modify.Add(mod, r => { if (willBonus) r.Add(StatBonus.Ability("Will", 3)); });
        Zones.Leaving.Add(mod, e => mod.Log.Write("leaving " + e.From + " for " + e.To));
        Characters.Spawned.Add(mod, e => seen.Add("spawned " + e.Character.Name + (e.WithZone ? " with the zone" : "")));
        World.ObjectUsed.Add(mod, e => seen.Add("used " + e.Kind + " by " + e.Character.Name));
        Combat.AttackResolved.Add(mod, o => seen.Add("attack on " + o.Target.Name + " resolved"));
        Dialogs.Started.Add(mod, d => seen.Add("dialog " + d.Name));
        // W2: a mod ability and skill; what the progression, feat and status hooks hear.
        var grit = CustomStats.AddBaseAbility(mod, "grit", "Grit", "Toughness", 7);
        var scav = CustomStats.AddSkill(mod, "scav", "Scavenging", "Finding", new System.Collections.Generic.Dictionary<string, float> { { "Grit", 1 } });
        Progression.ModifyXpNeeded.Add(mod, x => x.Needed = 50);
        Progression.ModifyXp.Add(mod, x => { if (x.Reason == "probe") x.Amount *= 2; });
        Progression.XpGained.Add(mod, x => mod.Log.Write("xp gained " + x.Amount));
        Progression.ModifyLevelPoints.Add(mod, x => { x.Feat += 1; mod.Log.Write("level points at " + x.Level + ": skill " + x.Skill); });
        feat.Gained.Add(mod, c => mod.Log.Write("gained " + c.Feat.Name));
        feat.Lost.Add(mod, c => mod.Log.Write("lost " + c.Feat.Name));
        StatusEffects.Applying.Add(mod, a => { mod.Log.Write("applying " + a.Name); if (a.Name == "Sharp" && a.Stacks > 1) a.Cancel(); });
        StatusEffects.Applied.Add(mod, a => mod.Log.Write("applied " + a.Name));
        StatusEffects.Removed.Add(mod, a => mod.Log.Write("removed " + a.Name));
        Commands.Add(mod, "world.tab", "world.tab: the creation screen's mod stats page", run =>
            "tabs: " + string.Join(",", Walk(bjn.b().aau()).OfType<dak>().Select(t => t.ai())));
        Commands.Add(mod, "world.levels", "world.levels: mod stats, a level from experience, a feat and an effect taken off", run =>
        {
            var p = World.Player;
            scav.Base = 10;
            CharacterRules.SkillPointsPerLevel = 7;
            int points = p.SkillPoints, feats = p.FeatPoints, xp = p.Xp;
            var can = p.CanLevelUp;
            p.GiveXp(25, "probe");
            var level = "can level " + can + "/" + p.CanLevelUp + " at " + (p.Xp - xp) + " xp of " + Progression.XpFor(p.Level + 1)
                + ", gain " + p.GainLevel() + ", level " + p.Level + ", skill points +" + (p.SkillPoints - points) + ", feat points +" + (p.FeatPoints - feats);
            Feats.Remove(p, feat.Key);
            var twice = sharp.Apply(p, 3, 2);
            sharp.Remove(p);
            Stats.Refresh(p);
            return "grit " + grit.Value + ", scavenging " + scav.Value + "; " + level + "; agility " + p.Ability("Agility")
                + ", sharp again: " + twice + ", perception " + p.Ability("Perception");
        });
        Commands.Add(mod, "world.wait", "world.wait: a frame passes", run => null);
        // An edge exit lets the player leave a second (on the clock) after the zone loaded: the
        // frame holds the game that long, since frames that catch up can pass a second quicker.
        Commands.Add(mod, "world.sleep", "world.sleep <ms>: the game stands that long", run => { System.Threading.Thread.Sleep(int.Parse(run[0])); return null; });
        Commands.Add(mod, "world.where", "world.where [name]: where the player (or a character) stands", run =>
        {
            var c = run.Count > 0 ? Named(run[0]) : World.Player;
            return c == null ? "no such character" : Where(c);
        });
        // W1: a skill's base counts, experience is gained, a walk moves.
        Commands.Add(mod, "world.sheet", "world.sheet: Stealth 20 and 120 experience for the player", run =>
        {
            var p = World.Player;
            p.SetBaseSkill("Stealth", 20);
            p.GiveXp(120);
            return "stealth " + p.Skill("Stealth") + ", xp " + p.Xp;
        });
        Commands.Add(mod, "world.walk", "world.walk <name|player> <x> <y>: walks there", run =>
        {
            var c = run[0] == "player" ? World.Player : Named(run[0]);
            return "walk " + c.Name + ": " + c.WalkTo(int.Parse(run[1]), int.Parse(run[2]));
        });
        // The same, and where it stands in that frame (the walk has only begun).
        Commands.Add(mod, "world.walked", "world.walked <name|player> <x> <y>: walks there; where it stands as it sets off", run =>
        {
            var c = run[0] == "player" ? World.Player : Named(run[0]);
            return "walk " + c.Name + ": " + c.WalkTo(int.Parse(run[1]), int.Parse(run[2])) + "\n" + Where(c);
        });
        // In a fight with a rat: the player walks on his turn for points, the rat waits for its own.
        Commands.Add(mod, "world.fight", "world.fight: a rat and the player fight; the player walks on his turn", run =>
        {
            var p = World.Player;
            var rat = World.Spawn("characters\\Rat", 8, 6, Side.Hostile);
            Combat.Join(p);
            Combat.Join(rat);
            return "rat moves: " + rat.MoveTo(7, 6) + ", player walks: " + p.WalkTo((int)p.Position.X + 3, (int)p.Position.Y) + ", ap " + Combat.ActionPoints(p);
        });
        // W1: the rat under the player's control holds its turn, its AI idle, until it is ended for it.
        Commands.Add(mod, "world.control", "world.control: the rat taken; the player ends his turn", run =>
            "control: " + CharacterControl.Take(mod, Named("Rat")) + ", end " + World.Player.EndTurn());
        Commands.Add(mod, "world.turn", "world.turn: whose turn it is; the rat's is ended for it", run =>
        {
            var now = Combat.Current.Name;
            return "turn of " + now + ", ended " + Named("Rat").EndTurn() + ", turn of " + Combat.Current.Name;
        });
        Commands.Add(mod, "world.points", "world.points: the player's action points", run => "ap " + Combat.ActionPoints(World.Player));
        // W2: a feat's requirement and bonus, a status effect's bonus and a Stats.Modify bonus count.
        Commands.Add(mod, "world.rules", "world.rules: a feat, a status effect and a bonus on the player", run =>
        {
            var p = World.Player;
            string why;
            var before = Feats.CanTake(p, feat.Key, out why) + " (" + why + ")";
            p.SetBaseAbility("Strength", 6);
            var after = Feats.CanTake(p, feat.Key);
            Feats.Give(p, feat.Key);
            sharp.Apply(p, 3);
            willBonus = true;
            Skills.SetAbilities(mod, "Stealth", new System.Collections.Generic.Dictionary<string, float> { { "Agility", 1 } });
            Stats.Refresh(p);
            return "feat at strength 5: " + before + ", at 6: " + after + "; agility " + p.Ability("Agility")
                + ", perception " + p.Ability("Perception") + ", will " + p.Ability("Will") + ", stealth " + p.Skill("Stealth");
        });
        // W4: the guard one of the party: its colour, acting as it, a safeguard sparing it from a script's kill.
        Commands.Add(mod, "world.members", "world.members: the guard in the party for a moment", run =>
        {
            var guard = Named("Guard");
            Party.Add(mod, guard);
            Party.SetColor(mod, guard, Color.Red);
            string acting = null;
            Party.As(guard, () => acting = Party.Acting.Name + " plays, player " + World.Player.Name);
            Party.SetRule(mod, PartyRule.Safeguards, true);
            // A script's death command: the guard's creature in the zone dies, with no blow.
            bpo.GetService<cnk>().aqw().j().SelectMany(a => a.d()).OfType<c5x>().Select(x => x.GetAspect<amc>())
                .First(x => x != null && x.aa() != null && x.aa().a0() == "Guard").a((cwt)null, false);
            var spared = !guard.IsDead;
            Party.SetRule(mod, PartyRule.Safeguards, false);
            var colour = guard.OutlineColor == Color.Red;
            Party.SetColor(mod, guard, null);
            Party.Remove(guard);
            return "colour " + colour + ", " + acting + ", after " + (Party.Acting == null ? "none" : Party.Acting.Name)
                + ", safeguards " + Party.Safeguards + ", killed by a script, spared " + spared;
        });
        // W3: travel to another zone's waypoint.
        Commands.Add(mod, "world.travel", "world.travel <zone> <entry>", run => "travel: " + World.Travel(run[0], run[1]));
        // W4: the party needs to be together to leave the zone; the guard is one of it, then not.
        Commands.Add(mod, "world.party", "world.party on|off: the guard in the party, which must be within 3 tiles to leave", run =>
        {
            if (run[0] == "off")
            {
                Party.DontNeedTogether(mod, PartyNeed.EnterZone, null);
                foreach (var c in Party.Members.Where(c => !c.IsPlayer).ToList()) Party.Remove(c);
            }
            else
            {
                Party.Add(mod, Named("Guard"));
                Party.NeedTogether(mod, PartyNeed.EnterZone, null, 3);
            }
            return "party: " + string.Join(", ", Party.Members.Select(c => c.Name));
        });
        // W5: an exit to use in the street, an edge of the yard to step on, a zone's pack, a zone of the mod's own.
        Commands.Add(mod, "world.exits", "world.exits: an exit in the street back to the yard, an edge exit of the yard, the mod's cave with an exit to the yard", run =>
        {
            Zones.AddExit(mod, "door", "street", "Street", 5, 5, "yard", "Gate");
            Zones.AddEdgeExit(mod, "edge", "yard", "Yard", new Rectangle(0, 8, 12, 2), "street", "FromYard");
            Zones.AddExit(mod, "cave", Zones.Add(mod, "cave", "Cave"), "Cave", 2, 2, "yard", "Gate");
            return "exits made";
        });
        Commands.Add(mod, "world.use", "world.use <placement>: the player uses what a placement put there", run => "use: " + World.Use(World.Player, run[0]));
        Commands.Add(mod, "world.export", "world.export <zone>: the zone's pack, kept for world.import", run =>
        {
            var pack = Zones.Export(run[0]);
            if (pack != null) kept = pack;
            return pack == null ? "export: none" : "export: " + Zones.ZoneOf(pack);
        });
        Commands.Add(mod, "world.import", "world.import: the pack world.export kept", run => "import: " + Zones.Import(kept));
        Commands.Add(mod, "world.drop", "world.drop: a bag with two bandages at 3,3", run =>
            "drop: " + Containers.LootBagAt(3, 3, Guid.NewGuid().ToString()).Add("consumables\\Bandage", 2));
        Commands.Add(mod, "world.tiles", "world.tiles: what the yard's crate, door (as itself and as floor) and ground make their tiles", run =>
        {
            var area = World.Player.Area;
            return "tiles " + area.KindAt(9, 2, false) + " " + area.KindAt(11, 5, false) + " " + area.KindAt(11, 5, true) + " " + area.KindAt(3, 3, false);
        });
        Commands.Add(mod, "world.bags", "world.bags: the zone's containers and what they hold", run => "bags: " + string.Join("; ",
            World.Containers.Select(c => c.Name + " " + string.Join(",", c.Items.Select(i => i.Name + "*" + i.Stacks)))));
        // W1, W3: a character from the player's file, given his later sheet, sides, trades and
        // follows; the player speaks, attacks it with the game's attack ability and goes to use the bag.
        Commands.Add(mod, "world.acts", "world.acts: the player's and a character's actions", run =>
        {
            var p = World.Player;
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "world-" + Guid.NewGuid().ToString("N"));
            p.ExportTo(file + "-a.ucf");
            var c = World.SpawnFromCharacterFile(file + "-a.ucf", 8, 6);
            p.SetBaseAbility("Strength", 9);
            string sheet = "sheet: strength " + c.Ability("Strength") + ", export " + p.ExportTo(file + "-b.ucf") + ", replace " + c.ReplaceSheet(file + "-b.ucf") + ", strength " + c.Ability("Strength");
            c.SetSide(Side.Hostile);
            string sides = "hostile " + c.IsHostile + " " + c.AttitudeTo(p);
            c.SetSide(Side.Neutral);
            var store = c.MakeMerchant("guard");
            c.Follow(p, 1);
            var said = p.Say("Hello") ? ((c5x)p.GameObject).GetAspect<c0s>() : null;
            var lines = said == null ? null : typeof(c0s).GetField("lines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(said) as System.Collections.Generic.List<string>;
            return sheet + "; " + sides + ", then " + c.IsHostile + "; merchant of " + (store == null ? "none" : store.StoreName) + ", talks " + c.CanTalk
                + "; says " + (lines == null ? "nothing" : string.Join("/", lines)) + "; ability " + p.UseAbility("Attack", null, c) + "; use " + p.UseObject(World.Containers.First().EntityId);
        });
        Commands.Add(mod, "world.seen", "world.seen: what the spawn and use events told, and how far the follower is", run =>
        {
            var c = World.Characters.First(x => x.Name == "Hero" && !x.IsPlayer);
            var gap = Math.Max(Math.Abs(c.Position.X - World.Player.Position.X), Math.Abs(c.Position.Y - World.Player.Position.Y));
            return string.Join("; ", seen) + "; follower " + (gap <= 2 ? "close" : "away at " + c.Position);
        });
        Commands.Add(mod, "world.talk", "world.talk: the player talks to the guard", run =>
            "talk " + World.Player.TalkTo(Named("Guard")) + ", closed " + TalkAs.CloseShown());
        Commands.Add(mod, "world.quit", "world.quit: to the main menu", run => "quit: " + Session.QuitToMainMenu());
    }
}
