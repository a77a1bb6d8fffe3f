/*
 * The combat, AI and stealth test mod's commands: they count what Works' combat, AI, stealing,
 * trap and status hooks tell as the game plays, and drive the player's side of a fight.
 */
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks;

public static class CombatProbe
{
    /// <summary>
    /// Counts per label; labels that come out as the same string share one count, so
    /// "combat.report" shows how often each exact text happened.
    /// </summary>
    static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
    /// <summary>
    /// Below zero means no override: the suspicion handler leaves the game's value alone until
    /// "combat.steal" sets a number.
    /// </summary>
    static double suspicion = -1;
    /// <summary>
    /// Set by "combat.miss"; while true, the watch handler sets every hit chance to 0.
    /// </summary>
    static bool miss;

    static void Count(string what) { seen[what] = (seen.TryGetValue(what, out var n) ? n : 0) + 1; }
    /// <summary>
    /// Gives null when no character in the world has that exact name, so callers that use the
    /// result at once need that character present.
    /// </summary>
    static Character Named(string name) { return World.Characters.FirstOrDefault(c => c.Name == name); }

    public static void Start(WorksMod mod)
    {
        var status = StatusEffects.Add(mod, "sting", "Sting", "A test status.", null);
        var ability = Abilities.Add(mod, "jab", "Jab", "A test ability.", null, 10, 2);
        ability.Used.Add(mod, u => Count("used"));
        // A second ability, used by a click on its slot, the bar's last, through the stand-in's mouse.
        Abilities.Add(mod, "poke", "Poke", "A clicked ability.", null).Used.Add(mod, u => Count("poke"));
        GameEvents.Update.Add(mod, u => ProbeMouse.Frame());
        // The click lands half a bar-height in from the bar's right edge, at its vertical middle:
        // for Right 500 and Height 40 that is x 480.
        Commands.Add(mod, "combat.bar", "combat.bar: a click on the ability bar's last slot", run =>
        {
            // First throws when no HUD part belongs to the mod "combat".
            var bar = Hud.ModParts.First(p => p.Mod == "combat").Element.Bounds;
            ProbeMouse.Click(bar.Right - bar.Height / 2, bar.Center.Y);
            return "bar at " + bar.X + "," + bar.Y;
        });
        Commands.Add(mod, "combat.watch", "combat.watch: count the hooks", run =>
        {
            Combat.Died.Add(mod, d => Count("died " + d.Character.Name));
            Combat.Dying.Add(mod, d => Count("dying"));
            Combat.ModifyHitChance.Add(mod, h => { Count("chance"); if (miss) h.Chance = 0; });
            Combat.AttackResolved.Add(mod, o => Count(o.Hit ? "hit" : "miss"));
            Combat.Ended.Add(mod, e => Count("ended"));
            Ai.TakingTurn.Add(mod, t => Count("turn " + t.Npc.Name));
            // Only the guard is steered, always at the player; every other NPC gets null back.
            Ai.ChooseTarget.Add(mod, t => { Count("choose " + t.Npc.Name); return t.Npc.Name == "Guard" ? World.Player : null; });
            Ai.IgnoresTarget.Add(mod, t => { Count("ignores"); return false; });
            Ai.ShouldFlee.Add(mod, f => { Count("flee " + f.Fleeing); return false; });
            Ai.Acting.Add(mod, a => Count("acting " + a.Npc.Name + " " + a.Action));
            // The value from "combat.steal" is applied to every later steal, not just the next
            // one.
            Stealing.ModifySuspicion.Add(mod, s => { if (suspicion >= 0) s.Suspicion = suspicion; });
            Stealing.Stolen.Add(mod, t => Count("stolen " + t.Item.Name));
            Stealing.Caught.Add(mod, t => Count("caught"));
            // Every detection roll gets 10 added, and every disarm is made with difficulty 0.
            Traps.ModifyDetection.Add(mod, s => s.Score += 10);
            Traps.Spotted.Add(mod, s => Count("spotted"));
            Traps.Disarming.Add(mod, d => d.Difficulty = 0);
            Traps.DisarmAttempted.Add(mod, d => Count("disarm " + d.Outcome));
            // Status ticks are counted in two groups, by whether a fight is on at that moment.
            status.Ticked.Add(mod, t => Count(Combat.InCombat ? "tick in combat" : "tick"));
            // Plays the player's side: on each frame of the player's turn against a living rat it
            // may use the jab, attacks once and ends the turn.
            GameEvents.Update.Add(mod, u =>
            {
                var player = World.Player;
                var rat = Named("Rat");
                // Nothing happens before there is a player and a living rat, or while it is
                // another character's turn.
                if (player == null || rat == null || rat.IsDead || !player.IsTakingTurn) return;
                // The first use, then each later one with the round it came in, once the cooldown ran out.
                if (ability.CanUse(player)) Count((seen.Keys.Any(k => k.StartsWith("jab ")) ? "jab again in round " + Combat.Round + ": " : "jab ")
                    + ability.UseAs(player) + " " + Combat.ActionPoints(player) + " " + ability.CanUse(player));
                player.Attack(rat);
                player.EndTurn();
            });
            return "watching";
        });
        // The answer reports what Apply gives when the sting is put on the player with 10.
        Commands.Add(mod, "combat.status", "combat.status: the sting on the player", run => "sting " + status.Apply(World.Player, 10));
        Commands.Add(mod, "combat.noise", "combat.noise: a noise where the player stands", run =>
            "heard: " + string.Join(", ", Stealth.MakeNoise(new Microsoft.Xna.Framework.Point((int)World.Player.Position.X, (int)World.Player.Position.Y), 10).Select(c => c.Name)));
        Commands.Add(mod, "combat.steal", "combat.steal <suspicion>: the player picks the guard's pocket", run =>
        {
            // Parsed with the invariant culture, so "0.5" reads the same whatever the machine's
            // locale.
            suspicion = double.Parse(run[0], System.Globalization.CultureInfo.InvariantCulture);
            return "pickpocket " + Stealing.Pickpocket(World.Player, Named("Guard")) + ", coins " + World.Player.Inventory.Count("currency.sc");
        });
        Commands.Add(mod, "combat.trap", "combat.trap: the zone's traps, revealed to the guard and disarmed by the player", run =>
        {
            var trap = Traps.InZone.FirstOrDefault();
            // With no traps, only the count is shown; otherwise the first trap is revealed to the
            // guard and then disarmed by the player, in that order.
            return "traps " + Traps.InZone.Count + (trap == null ? "" : ", revealed " + trap.Reveal(Named("Guard")) + ", disarm " + trap.Disarm(World.Player));
        });
        // Only the exact word "on" turns misses on; any other word turns them off.
        Commands.Add(mod, "combat.miss", "combat.miss <on|off>: hit chances to 0", run => { miss = run[0] == "on"; return "miss " + miss; });
        Commands.Add(mod, "combat.attack", "combat.attack: the player attacks the rat", run =>
        {
            var rat = Named("Rat");
            // The answer is built before the health is reset, so it shows the rat's health right
            // after the attack; setting it to 4 afterwards keeps the rat alive for later attacks.
            string done = "attack " + World.Player.Attack(rat) + ", in combat " + Combat.InCombat + ", rat health " + rat.Health;
            rat.Health = 4;
            return done;
        });
        // Join is asked for the guard alone, and the answer also says whether the player counts as
        // fighting.
        Commands.Add(mod, "combat.guard", "combat.guard: the guard alone joins a fight", run => "joined " + Combat.Join(Named("Guard")) + ", player fighting " + Combat.IsFighting(World.Player));
        // Named gives null for an unknown name, so only present characters can be killed here.
        Commands.Add(mod, "combat.kill", "combat.kill <name>: kills a character", run => { Named(run[0]).Kill(); return "killed, in combat " + Combat.InCombat; });
        // The turn, damage, reload and switch events; in the first two rounds the player misses and
        // the others hit, the player takes no damage and the guard gets 7 more action points.
        Commands.Add(mod, "combat.events", "combat.events: count and change the turn, damage, reload and switch events", run =>
        {
            Combat.Started.Add(mod, s => Count("started"));
            Combat.TurnStarted.Add(mod, t => Count("turn of " + t.Character.Name + " ap " + Combat.ActionPoints(t.Character)));
            Combat.TurnEnding.Add(mod, t => Count("turn ends " + t.Character.Name));
            Combat.RoundEnded.Add(mod, r => Count("round " + r.Round + " ended"));
            // Every turn the guard is given, 7 action points are added to what the game grants.
            Combat.ModifyTurnPoints.Add(mod, t => { if (t.Character.Name == "Guard") t.ActionPoints += 7; });
            // In rounds 1 and 2 the player's chance is set to 0 and everyone else's to 1; from
            // round 3 on the game's chances stand.
            Combat.ModifyHitChance.Add(mod, h => { if (Combat.Round < 3) h.Chance = h.Attacker.IsPlayer ? 0 : 1; });
            // Each damage part aimed at the player is zeroed, so the player loses nothing while
            // parts aimed at others are left alone.
            Combat.ModifyIncomingDamage.Add(mod, d => { if (d.Target.IsPlayer) foreach (var part in d.Parts) part.Amount = 0; });
            Combat.AttackResolved.Add(mod, o => Count("resolved " + o.Target.Name + (o.Hit ? " hit, lost " + o.HealthLost : " missed")));
            Combat.Reloading.Add(mod, r => Count("reloading " + r.Weapon.Name + " with " + r.Ammo.Name));
            Combat.Reloaded.Add(mod, r => Count("reloaded"));
            Combat.WeaponSwitching.Add(mod, w => Count("switching to " + (w.ToSecondary ? "secondary" : "primary")));
            return "events";
        });
        Commands.Add(mod, "combat.gun", "combat.gun: the player takes a pistol and rounds, switches weapons twice and reloads", run =>
        {
            var p = World.Player;
            p.Inventory.Add("weapons\\Pistol", 1);
            p.Inventory.Add("ammo\\Round", 5);
            p.Equipment.Equip(p.Inventory.Items.First(i => i.Name == "Pistol"));
            // C# evaluates left to right, so each switch result is followed by the state it left:
            // the first pair after one switch, the second after two.
            string switched = p.SwitchWeapons() + " " + p.UsingSecondaryWeapon + ", " + p.SwitchWeapons() + " " + p.UsingSecondaryWeapon;
            // The rounds left in the bag are counted after Reload has run.
            return "switch " + switched + "; reload " + p.Reload() + ", rounds in the bag " + p.Inventory.Count("ammo.round");
        });
        Commands.Add(mod, "combat.hero", "combat.hero: the player's health", run => "hero health " + World.Player.Health + " of " + World.Player.MaxHealth);
        // A mirror refuses changes outside Apply and shows the combat it is given; a frozen game's
        // fight stands still.
        Commands.Add(mod, "combat.mirror", "combat.mirror: a mirror's refusal, an applied change and a shown combat of the player and the guard", run =>
        {
            var p = World.Player;
            // While the mirror is on, the teleport outside Apply is expected to be refused and the
            // one inside Apply to succeed.
            Simulation.SetMirror(mod, true);
            bool refused = p.TeleportTo(3, 3), applied = false;
            Simulation.Apply(() => applied = p.TeleportTo(2, 2));
            // Current is 1, the index of the guard, the second fighter added below, so the shown
            // turn should be the guard's with 20 points.
            var view = new CombatView { Active = true, Round = 4, Current = 1 };
            view.Fighters.Add(new CombatFighter { Character = p, ActionPoints = 30 });
            view.Fighters.Add(new CombatFighter { Character = Named("Guard"), ActionPoints = 20 });
            Simulation.ShowCombat(view);
            string shown = "shown " + Combat.InCombat + ", round " + Combat.Round + ", turn of " + Combat.Current.Name + " ap " + Combat.ActionPoints(Combat.Current) + ", hero ap " + Combat.ActionPoints(p);
            // An empty view is shown to clear the fight before the mirror is turned off, and the
            // answer checks that no combat is left.
            Simulation.ShowCombat(new CombatView());
            Simulation.SetMirror(mod, false);
            return "mirror: teleport " + refused + ", applied " + applied + "; " + shown + "; cleared " + !Combat.InCombat;
        });
        Commands.Add(mod, "combat.freeze", "combat.freeze on|off: the game frozen; the guard's turns so far", run =>
        {
            Simulation.SetFrozen(mod, run[0] == "on");
            // Reads the count that the watch handler's "turn Guard" label builds up, or 0 before
            // any.
            return "frozen " + Simulation.Frozen + ", guard turns " + (seen.TryGetValue("turn Guard", out var n) ? n : 0);
        });
        Commands.Add(mod, "combat.report", "combat.report: what was counted", run =>
            "report: " + string.Join("; ", seen.OrderBy(x => x.Key).Select(x => x.Key + " = " + x.Value))
            + "; in combat " + Combat.InCombat + ", round " + Combat.Round + ", rat " + (Named("Rat") == null ? "gone" : Named("Rat").IsDead ? "dead" : "alive"));
    }
}
